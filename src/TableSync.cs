/*
 * Mirrors a source table into a destination table, pairing FieldO and FieldD by position, with the
 * first entry of each as the key. The first pass updates the destination row whose key matches
 * each source row, inserting a key-only row first when there is none. The second pass deletes
 * destination rows whose key no longer exists in the source. In Start only the delete failures are
 * caught and logged.
 */
using System;

namespace CalmeVia
{

	public class TableSync
	{
		private string pDSNs;
		private string pDSNd;

		public TableSync(string DSNs, string DSNd)
		{
			pDSNs=DSNs;
			pDSNd=DSNd;
		}

		public void DeleteSync(string TableD)
		{
			DBControl DB = new DBControl(pDSNd);
			DB.Execute("delete "+TableD);
		}
		
		public void Start(string TableO, string TableD, string[] FieldO, string[] FieldD)
		{
		
			System.Data.SqlClient.SqlDataReader readerO, readerD;
			DBControl DBSource = new DBControl(pDSNs);
			DBControl DBDestiny = new DBControl(pDSNd);

			string FieldOS="";
			string FieldDS="";

			for (int i=0; i<FieldO.Length;i++)
			{
				if (FieldOS.Length>0) FieldOS+=" , ";
				FieldOS+=FieldO[i];
			}
			for (int i=0; i<FieldD.Length;i++)
			{
				if (FieldDS.Length>0) FieldDS+=" , ";
				FieldDS+=FieldD[i];
			}

			for (readerO = DBSource.Query("select "+FieldOS+" from "+TableO);readerO.Read();)
			{
				// Keys are compared as quoted text with single quotes doubled.
				System.Data.SqlClient.SqlDataAdapter myDAD=DBDestiny.dataAdapterQuery("select "+FieldDS+" from "+TableD+" where "+FieldD[0]+" = '"+DobleComillaSimple(readerO[0].ToString())+"'");
				System.Data.DataSet ds = new System.Data.DataSet();
				myDAD.FillSchema(ds,System.Data.SchemaType.Mapped,TableD);
				myDAD.Fill(ds,TableD);

				if (ds.Tables[0].Rows.Count>0)
				{
					System.Data.DataTable dt = ds.Tables[0];
					System.Data.DataRow dr = dt.Rows[0];
					
					dr.BeginEdit();
					// Column 0 is the key, so copying starts at 1; dr is indexed by position in
					// FieldD and filled from the source column named at the same position in
					// FieldO.
					for (int rege=1;rege<FieldD.Length;rege++)dr[rege]=readerO[FieldO[rege]];
					dr.EndEdit();

					System.Data.SqlClient.SqlCommandBuilder mySCB = new System.Data.SqlClient.SqlCommandBuilder(myDAD);
					
					myDAD.Update(ds,TableD);
				}
				else 
				{
					// The key-only row is inserted and read back so the same adapter update path
					// can fill the other columns.
					DBDestiny.Execute("insert into "+TableD+" ( "+FieldD[0]+") Values ('"+DobleComillaSimple(readerO[FieldO[0]].ToString())+"') ");
					
					myDAD=DBDestiny.dataAdapterQuery("select "+FieldDS+" from "+TableD+" where "+FieldD[0]+" = '"+DobleComillaSimple(readerO[0].ToString())+"'");
					ds = new System.Data.DataSet();
					myDAD.FillSchema(ds,System.Data.SchemaType.Mapped,TableD);
					myDAD.Fill(ds,TableD);

					if (ds.Tables[0].Rows.Count>0)
					{
						System.Data.DataTable dt = ds.Tables[0];
						System.Data.DataRow dr = dt.Rows[0];
					
						dr.BeginEdit();
						for (int rege=1;rege<FieldD.Length;rege++)dr[rege]=readerO[FieldO[rege]];
						dr.EndEdit();

						System.Data.SqlClient.SqlCommandBuilder mySCB = new System.Data.SqlClient.SqlCommandBuilder(myDAD);
					
						myDAD.Update(ds,TableD);
					}
				}
			}
			readerO.Close();

			// Each destination key opens its own source reader while readerD stays open; this
			// works because Query gives every reader a separate connection.
			for (readerD = DBDestiny.Query("select "+FieldD[0]+" from "+TableD);readerD.Read();)
			{
				System.Data.SqlClient.SqlDataReader readerS = DBSource.Query("select "+FieldO[0]+" from "+TableO+" where "+FieldO[0]+" = '"+DobleComillaSimple(readerD[0].ToString())+"'");
				if (!readerS.Read())
				{
					try
					{
						DBDestiny.Execute("delete "+TableD+" where "+FieldD[0]+" = '"+DobleComillaSimple(readerD[0].ToString())+"'");
					}
					catch (Exception e)
					{
						Log.AddError("Error al borar:   "+e.ToString());
					}
				}
				readerS.Close();
			}
			readerD.Close();
		}

		private string DobleComillaSimple(string A)
		{
			return(A.Replace("'","''"));
		}

	}
}
