/*
 * Runs each job class against a Python server process that one StandIn starts for the whole test
 * class, then checks the resulting tables and log files. Every test uses its own database name
 * through Dsn, which first runs fecha_proceso.sql and the test's setup statements. Rows flattens
 * query results into one string so a whole table is compared in one assertion, and LogText reads
 * Errors.Log or Info.Log from the startup folder.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CalmeVia.Tests
{
	// Starts stubs/sqlserver.py (the SQL Server stand-in) on a free port and a new data folder.
	public class StandIn : IDisposable
	{
		private Process pServer;
		private string pData = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		private int pPort;

		/// <summary>
		/// Climbs from the test binaries to the folder holding stubs/sqlserver.py, starts python3
		/// with a free port and a fresh data folder, and returns once the port accepts connections;
		/// Dispose kills the process and deletes that folder.
		/// </summary>
		public StandIn()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "stubs", "sqlserver.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			Root = dir;
			// Port 0 makes the system pick a free port; the listener is stopped at once so the
			// server can bind it.
			var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			l.Start();
			pPort = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			Directory.CreateDirectory(pData);
			pServer = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "sqlserver.py") + "\" " + pPort + " \"" + pData + "\"") { UseShellExecute = false });
			// Tries to connect up to 52 times, 100 ms apart, and rethrows the last error if the
			// server never answers.
			for (int i = 0; ; i++)
				try { new System.Net.Sockets.TcpClient("127.0.0.1", pPort).Close(); break; }
				catch { if (i > 50) throw; System.Threading.Thread.Sleep(100); }
		}

		public string Root;

		public string Dsn(string Database, params string[] Sql)
		{
			string dsn = "Server=127.0.0.1," + pPort + ";Database=" + Database + ";User Id=sa;Password=x";
			DBControl DB = new DBControl(dsn);
			DB.Execute(File.ReadAllText(Path.Combine(Root, "src", "fecha_proceso.sql")));
			foreach (string s in Sql) DB.Execute(s);
			return dsn;
		}

		public void Dispose()
		{
			pServer.Kill();
			Directory.Delete(pData, true);
		}
	}

	/// <summary>
	/// xUnit builds one StandIn for all tests here but a new JobsTests per test, so pProcess and
	/// pLog start empty in each test.
	/// </summary>
	public class JobsTests : IClassFixture<StandIn>
	{
		private StandIn pSrv;
		private Label pProcess = new Label();
		private TextBox pLog = new TextBox();

		public JobsTests(StandIn Srv)
		{
			pSrv = Srv;
		}

		private static string Rows(string Dsn, string Sql)
		{
			// Joins rows with '|' and values with ',', writes dates as yyyy-MM-dd and nulls as
			// empty text, so a row 4, 0, c, q, 7, null, null becomes "4,0,c,q,7,,".
			return string.Join("|", new DBControl(Dsn).dataSetQuery(Sql).Tables[0].Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray.Select(v => v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd") : v.ToString()))));
		}

		private static string LogText(string Name)
		{
			string f = Path.Combine(Application.StartupPath, Name);
			return File.Exists(f) ? File.ReadAllText(f) : "";
		}

		private string Import(string Dsn, string Lines, params string[] DataType)
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, Lines);
			// Takes one column name per format from i, r, s, q, m, d, l, so format n fills the nth
			// column; hijo is passed as the last argument.
			new TXTImport(Dsn, pProcess, pLog).Start("t", new string[] { "i", "r", "s", "q", "m", "d", "l" }.Take(DataType.Length).ToArray(), DataType, file, "hijo");
			return pLog.Text;
		}

		[Fact]
		public void TXTImportLoadsEveryFormat()
		{
			string dsn = pSrv.Dsn("txt", "create table t ( i int, r float, s varchar(3), q varchar(9), m int, d datetime, l int )",
				"create table ref ( id int primary key, txt varchar(9) )", "create table hijo ( x int )",
				"insert into ref values (5, 'uno')", "insert into hijo values (1)", "insert into t ( i ) values (99)");
			string log = Import(dsn + ";Max Pool Size=3", "1;2.5;abcdef;XXabcYY;AB123CD;19990700;uno\n2;1;ab;XXq;XY045;00650015;nuevo\n3;0;c;XXq;XY7;00050302;otro\n4;0;c;XXq;XY7;00000000; \n",
				"0,I", "1,R", "2,S,3", "3,Q,2,3", "4,M,2,3", "5,D", "6,L,ref,id,txt");
			string[] nuevos = Rows(dsn, "select id from ref where txt <> 'uno' order by txt").Split('|');
			// Expected: abcdef cut to abc by 2,S,3; XXabcYY gives three characters from offset 2;
			// XY045 gives 45; 19990700 becomes 1999-07-01, 00650015 1965-01-15 and 00000000 null;
			// uno maps to ref id 5 while nuevo and otro get new ref rows; row 99 is gone.
			Assert.Equal("1,2.5,abc,abc,123,1999-07-01,5|2,1,ab,q,45,1965-01-15," + nuevos[0] + "|3,0,c,q,7,2005-03-02," + nuevos[1] + "|4,0,c,q,7,,", Rows(dsn, "select * from t order by i"));
			Assert.Equal("", Rows(dsn, "select * from hijo"));
			Assert.Equal("t", Rows(dsn, "select tabla from fecha_proceso"));
			Assert.Contains("Tabla t Procesada, Registros: 4 - Errores: 0", log);
			System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
			// Under es-ES the comma is the decimal separator, so 7,5 must load as 7.5; finally
			// restores the culture for later tests.
			System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-ES");
			try { Import(dsn, "5;7,5\n", "0,I", "1,R"); }
			finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
			// Only row 5 remains, so each import replaces what t held before.
			Assert.Equal("5,7.5", Rows(dsn, "select i, r from t"));
		}

		[Fact]
		public void TXTImportErrorsAreLogged()
		{
			string dsn = pSrv.Dsn("txterr", "create table t ( i int, r float )", "create table hijo ( x int )", "insert into t values (7, 1)");
			string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
			// With a missing file the error is logged and t keeps its existing row.
			new TXTImport(dsn, pProcess, pLog).Start("t", new string[] { "i" }, new string[] { "0,I" }, missing, "hijo");
			Assert.Contains(missing + " does not exist!", LogText("Errors.Log"));
			Assert.Equal("7,1", Rows(dsn, "select * from t"));
			Assert.Contains("Registros: 2 - Errores: 1", Import(dsn, "1;x\n2;3\n", "0,I", "1,R"));
			Assert.Contains("Error al Convertir Dato: 'x' Formato: '1,R' Registro:'0'", LogText("Errors.Log"));
			Assert.Equal("2,3", Rows(dsn, "select * from t"));
		}

		[Fact]
		public void DeleteSyncEmptiesTheTable()
		{
			string dsn = pSrv.Dsn("del", "create table a ( x int )", "insert into a values (1)", "insert into a values (2)");
			new TXTImport(dsn, pProcess, pLog).DeleteSync("a");
			Assert.Equal("", Rows(dsn, "select * from a"));
			new DBControl(dsn).Execute("insert into a values (3)");
			new TableSync(dsn, dsn).DeleteSync("a");
			Assert.Equal("", Rows(dsn, "select * from a"));
		}

		[Fact]
		public void SQLImportUpdatesAndInsertsByKey()
		{
			string o = pSrv.Dsn("sqlo", "create table o ( k int primary key, s varchar(20), b bit )", "insert into o values (1, 'longer text', 1)", "insert into o values (2, 'ab', 0)") + ";Max Pool Size=1";
			string d = pSrv.Dsn("sqld", "create table d ( k int primary key, s varchar(4), b varchar(1) )", "insert into d values (1, 'old', 'x')", "insert into d values (9, 'z', 'z')");
			new SQLImport(o, d, pProcess, pLog).ProcesarSql2Table("select k, s, b from o", "d", 1, false);
			// Without deleting, row 1 is updated with s cut to four characters, row 2 is inserted
			// and row 9, absent from the source, stays.
			Assert.Equal("1,long,1|2,ab,0|9,z,z", Rows(d, "select * from d order by k"));
			Assert.Contains("Tabla d Procesada, Registros: 2 - Errores: 0", pLog.Text);
			Assert.Equal("d", Rows(d, "select tabla from fecha_proceso"));
			// With the last argument true, destination rows whose key is not in the source, here
			// 9, are removed.
			new SQLImport(o, d, pProcess, pLog).ProcesarSql2Table("select k, s, b from o", "d", 1, true);
			Assert.Equal("1,long,1|2,ab,0", Rows(d, "select * from d order by k"));
			// A source column with no match in d is logged while s is still copied.
			new SQLImport(o, d, pProcess, pLog).ProcesarSql2Table("select k, 'new' as s, b as sobra from o", "d", 1, false);
			Assert.Contains("Error al Copiar Campo 'sobra'", LogText("Errors.Log"));
			Assert.Equal("1,new,1|2,new,0", Rows(d, "select * from d order by k"));
		}

		[Fact]
		public void TableSyncMirrorsTheTable()
		{
			// b differs from a in each way a sync must handle: row 1 changed, row 2 missing, row 3
			// extra.
			string dsn = pSrv.Dsn("sync", "create table a ( k int primary key, v varchar(9), f datetime )", "create table b ( k int primary key, v varchar(9), f datetime )",
				"insert into a values (1, 'x', { d '2020-01-31' })", "insert into a values (2, 'y', getdate())", "insert into b values (1, 'old', getdate())", "insert into b values (3, 'gone', null)");
			string[] campos = { "k", "v", "f" };
			new TableSync(dsn + ";Max Pool Size=3", dsn + ";Max Pool Size=3").Start("a", "b", campos, campos);
			Assert.Equal(Rows(dsn, "select * from a order by k"), Rows(dsn, "select * from b order by k"));
		}

		[Fact]
		public void DBControlRunsStatements()
		{
			string dsn = pSrv.Dsn("db", "create table a ( x int )", "create procedure p as select x from a where x > 1");
			DBControl DB = new DBControl(dsn);
			// Execute returns the affected row count: 1 for this insert, 2 for the update of both
			// rows.
			Assert.Equal(1, DB.Execute("insert into a values (1)"));
			DB.Execute("insert into a values (2)");
			Assert.Equal(2, DB.Execute("update a set x = x * 10"));
			Assert.Equal("10|20", Rows(dsn, "select x from a order by x"));
			System.Data.SqlClient.SqlDataReader R = DB.StoredQuery("p");
			string s = "";
			while (R.Read()) s += R[0] + ";";
			Assert.Equal("10;20;", s);
			DB.SQLOperation("insert into nothere values (1)");
		}

		[Fact]
		public void GetKeyReturnsAFreeKey()
		{
			// Fills k with ids 0 through 28799 through a recursive query, so each of two GetKey
			// calls on one DBControl must find an id outside that run.
			string dsn = pSrv.Dsn("key", "create table k ( id int primary key )",
				"insert into k (id) with recursive c(x) as (select 0 union all select x + 1 from c where x < 28799) select x from c");
			DBControl DB = new DBControl(dsn + ";Max Pool Size=1");
			for (int i = 0; i < 2; i++)
				Assert.Equal("0", Rows(dsn, "select count(*) from k where id = " + DB.GetKey("k", "id")));
		}

		[Fact]
		public void LogAppendsToItsFile()
		{
			string text = Guid.NewGuid().ToString();
			// Unique text keeps older log content from meeting the assertions, and finding both
			// info entries shows Info.Log is appended to.
			Log.AddError("e" + text);
			Log.AddInfo("i" + text);
			Log.AddInfo("j" + text);
			Assert.Contains("e" + text, LogText("Errors.Log"));
			Assert.Contains("i" + text, LogText("Info.Log"));
			Assert.Contains("j" + text, LogText("Info.Log"));
		}
	}
}
