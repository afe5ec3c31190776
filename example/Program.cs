/*
 * Builds tables in a source and a destination database, then runs three jobs in order: a text
 * import into the source's clientes, a copy of that table into the destination's clientes, and a
 * sync of it into clientes_copia, printing the collected log and the mirrored rows.
 */
using System;

namespace CalmeVia
{
	// Ejemplo: Program DsnOrigen DsnDestino clientes.txt
	// importa el fichero en el origen (que guarda su fecha_proceso como el destino), lo copia al destino y lo refleja en clientes_copia.
	public class Program
	{
		public static void Main(string[] args)
		{
			string DsnO=args[0];
			string DsnD=args[1];
			string Tabla="( id int primary key, nombre varchar(20), alta datetime, ciudad int )";
			string[] Campos={"id","nombre","alta","ciudad"};
			DBControl DBO = new DBControl(DsnO);
			DBControl DBD = new DBControl(DsnD);
			string FechaProceso=System.IO.File.ReadAllText(System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "fecha_proceso.sql"));

			// Each setup statement has an empty catch, so a failure, such as a create on a table
			// left by an earlier run, does not stop the program.
			try {DBO.Execute("create table ciudades ( id int primary key, nombre varchar(30) )");}
			catch {}
			try {DBO.Execute("create table clientes "+Tabla);}
			catch {}
			try {DBO.Execute(FechaProceso);}
			catch {}
			try {DBD.Execute(FechaProceso);}
			catch {}
			try {DBD.Execute("create table clientes "+Tabla);}
			catch {}
			try {DBD.Execute("create table clientes_copia "+Tabla);}
			catch {}
			// ciudades is emptied and reseeded on every run, so the lookup format below always
			// finds 'Sevilla' with id 1.
			DBO.Execute("delete ciudades");
			DBO.Execute("insert into ciudades ( id, nombre ) Values ( 1, 'Sevilla' )");

			System.Windows.Forms.Label Process = new System.Windows.Forms.Label();
			System.Windows.Forms.TextBox TxtLog = new System.Windows.Forms.TextBox();

			TXTImport Txt = new TXTImport(DsnO, Process, TxtLog);
			// The formats read field 0 as an integer, field 1 as text cut to 20 characters, field
			// 2 as a date and field 3 as a name looked up in ciudades.nombre, whose id is stored.
			Txt.Start("clientes", Campos, new string[] {"0,I","1,S,20","2,D","3,L,ciudades,id,nombre"}, args[2], "");

			SQLImport Sql = new SQLImport(DsnO, DsnD, Process, TxtLog);
			Sql.ProcesarSql2Table("select id, nombre, alta, ciudad from clientes", "clientes", 1, true);

			// Both connections point at the destination, so the sync runs between two tables of
			// one database.
			TableSync Sync = new TableSync(DsnD, DsnD);
			Sync.Start("clientes", "clientes_copia", Campos, Campos);

			Console.WriteLine(TxtLog.Text);
			foreach (System.Data.DataRow dr in DBD.dataSetQuery("select * from clientes_copia").Tables[0].Rows)
				Console.WriteLine(String.Join(" ; ", dr.ItemArray));
		}
	}
}
