/*
 * Runs SQL text against the SQL Server database named by one connection string and returns a
 * DataSet, a data adapter, a reader or an affected-row count. dataSetQuery, Execute and
 * dataAdapterQuery first close whatever myConn holds, then open a fresh connection there and leave
 * it open. Query instead opens a private connection for each call, which closes when its reader
 * closes, so its readers can stay open across other calls; GetKey depends on this.
 */
using System;
using System.Data.SqlClient;
using System.Data;

namespace CalmeVia
{
	public class DBControl
	{
		/// <summary>
		/// Holds the connection opened by the latest call other than Query; callers may close it
		/// themselves once they are done.
		/// </summary>
		public SqlConnection myConn;
		private string DSN;

		public DBControl(string sDSN)
		{
			DSN = sDSN;
		}

		private void makeConnection()
		{
			myConn = new SqlConnection(DSN);
		}

		public DataSet dataSetQuery(string theSQL) // executes the SQL string that is passed in
		{ // and returns all the records
			try { if ( myConn != null ) myConn.Close(); } catch {}
			makeConnection();
			myConn.Open();
			SqlCommand theSQLCommand = new SqlCommand(theSQL,myConn);
			theSQLCommand.CommandTimeout=60;
			SqlDataAdapter theDA = new SqlDataAdapter();
			theDA.SelectCommand = theSQLCommand;
			DataSet theDS = new DataSet();
			// Results go into a table with this fixed name, and the connection stays open until
			// the caller closes it or a later call here closes it.
			theDA.Fill(theDS,"PELNEDORTable");
			return theDS;
		}

		public int Execute(string theSQL) // executes the SQL string that is passed in
		{
			try { if ( myConn != null ) myConn.Close(); } catch {}
			makeConnection();
			myConn.Open();
			SqlCommand theSQLCommand = new SqlCommand(theSQL, myConn);
			theSQLCommand.CommandTimeout=120;
			return theSQLCommand.ExecuteNonQuery();
		}

		/// <summary>
		/// The returned adapter's select command is bound to the connection opened here, which is
		/// left open for the caller's Fill and Update.
		/// </summary>
		public SqlDataAdapter dataAdapterQuery(string theSQL)
		{
			try { if ( myConn != null ) myConn.Close(); } catch {}
			makeConnection();
			myConn.Open();
			SqlCommand theSQLCommand = new SqlCommand(theSQL, myConn);
			theSQLCommand.CommandTimeout=60;
			SqlDataAdapter theDA = new SqlDataAdapter();
			theDA.SelectCommand = theSQLCommand;
			return theDA;
		}

		public SqlDataReader Query(String theSQL)
		{
			// Build a Recordset, return back a reader
			SqlConnection conn = new SqlConnection(DSN);
			conn.Open();
			try
			{
				SqlCommand myCommand = new SqlCommand(theSQL,conn);
				myCommand.CommandTimeout=60;
				// CloseConnection makes closing the reader close conn as well; if the command
				// throws, the catch closes conn and rethrows.
				SqlDataReader dr = myCommand.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
				return dr;
			}
			catch
			{
				conn.Close();
				throw;
			}
		}

		public SqlDataReader StoredQuery(String theSP)
		{
			// Build a Recordset, return back a reader
			this.makeConnection();
			myConn.Open();
			SqlCommand myCommand = new SqlCommand(theSP,this.myConn);
			myCommand.CommandType=System.Data.CommandType.StoredProcedure;
			SqlDataReader dr = myCommand.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
			return dr;
		}

		public void SQLOperation(string theSQL)
		{
			makeConnection();
			SqlCommand theSQLCommand = new SqlCommand(theSQL,myConn);
			try
			{
				myConn.Open();
				theSQLCommand.ExecuteNonQuery();
			}
			catch(Exception e)
			{
				Console.WriteLine(e.ToString());
			}
			finally
			{
				myConn.Close();
			}
		}

		public int GetKey(string Table, string Key)
		{
			SqlDataReader reader;

			Random r = new Random();
			int rInt = r.Next(0, 32000);

			// r.Next(0, 32000) yields 0 to 31999. If the probe finds a row for that key (say 417),
			// the reader is closed and a new value is drawn, so the first value with no row is
			// returned.
			for (reader=Query("select "+Key+" from "+Table+" where " + Key+"="+rInt);reader.Read();reader.Close(),reader=Query("select "+Key+" from "+Table+" where " + Key+"="+rInt))
				rInt=r.Next(0,32000);
			reader.Close();
			return rInt;
		}


	}
}
