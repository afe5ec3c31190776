/*
 * Copies the rows of a source query into a destination table on another connection, matching rows
 * on the first NClaves result columns. For each source row it inserts a key-only row when no match
 * exists, loads the matching row through an adapter, overwrites its fields with AsignData and
 * saves it through a command builder. Progress appears on the label, and a per-table summary goes
 * to the top of the text box before the table is stamped by FechasProceso.
 */
using System;

namespace CalmeVia
{

	public class SQLImport
	{
		private string pDsnO;
		private string pDsnD;
		private System.Windows.Forms.Label pProcess;
		private System.Windows.Forms.TextBox pLog;

		public SQLImport(string DsnO, string DsnD, System.Windows.Forms.Label Process, System.Windows.Forms.TextBox Log)
		{
			pDsnO=DsnO;
			pDsnD=DsnD;
			pProcess=Process;
			pLog=Log;
		}
		
		public void ProcesarSql2Table(string Sql, string Table, int NClaves, bool Borrar)
		{
		
			System.Data.SqlClient.SqlDataReader reader, readerD;
			System.Data.SqlClient.SqlDataAdapter myDAD;

			DBControl DBO = new DBControl(pDsnO);
			DBControl DBD = new DBControl(pDsnD);

			int Conta = 0;
			int ErrCount = 0;
			
			if (Borrar)
			{
				try
				{
					DBD.Execute ("delete "+Table);
				}
				catch (Exception e)
				{
					Log.AddError("Error al borar:   "+e.ToString());
					ErrCount++;
				}
			}
		
			for (reader = DBO.Query(Sql);reader.Read();)
			{
				Conta++;
				// Every 100th row refreshes the label and pumps the message loop so the window
				// stays responsive.
				if ((Conta % 100)==0)
				{
					pProcess.Text = Table+"  Registro: "+Conta;
					System.Windows.Forms.Application.DoEvents();
				}
				
				string where="";
				// Keys are compared as quoted text with single quotes doubled: keys Id=5 and
				// Name=O'Hara give where Id='5' and Name='O''Hara'. With NClaves of 0 the filter
				// is empty.
				for (int reg=0;reg<NClaves;reg++)
					if (where.Length==0) where=" where "+reader.GetName(reg)+"='"+reader[reg].ToString().Replace("'","''")+"' ";
						else where=where+" and "+reader.GetName(reg)+"='"+reader[reg].ToString().Replace("'","''")+"' ";
				readerD = DBD.Query("select * from "+Table+where);
				if (!readerD.Read())
				{
					// Only the key columns are inserted; the remaining fields are filled by the
					// update below.
					string C="";
					string D="";
					for (int reg=0;reg<NClaves;reg++)
						if (C.Length==0) C=reader.GetName(reg);
							else C=C+" , "+reader.GetName(reg);
					for (int reg=0;reg<NClaves;reg++)
						if (D.Length==0) D="'"+reader[reg].ToString().Replace("'","''")+"' ";
							else D=D+" ,'"+reader[reg].ToString().Replace("'","''")+"' ";
					try
					{
						DBD.Execute("insert into "+Table+" ( "+C+") Values ("+D+") ");
					}
					catch (Exception e)
					{
						Log.AddError("Error al Crear: "+e.ToString());
						ErrCount++;
					}
				}
				readerD.Close();
				
				myDAD=DBD.dataAdapterQuery("select * from "+Table+where);
				System.Data.DataSet ds = new System.Data.DataSet();
				// FillSchema supplies the column types, MaxLength and key that AsignData and the
				// command builder rely on.
				myDAD.FillSchema(ds,System.Data.SchemaType.Mapped,Table);
				myDAD.Fill(ds,Table);

				if (ds.Tables[0].Rows.Count>0)
				{
					System.Data.DataTable dt = ds.Tables[0];
					System.Data.DataRow dr = dt.Rows[0];
					
					dr.BeginEdit();
					AsignData( reader, dr, dt);
					dr.EndEdit();

					// The builder attaches itself to myDAD so Update can generate the UPDATE
					// statement.
					System.Data.SqlClient.SqlCommandBuilder mySCB = new System.Data.SqlClient.SqlCommandBuilder(myDAD);
					
					try
					{myDAD.Update(ds,Table);}
					catch(Exception e)
					{
						Log.AddError("Error al actualizar:   "+e.ToString());
						ErrCount++;
					}
				}
			}
			reader.Close();
			FechasProceso(Table);
			
			pLog.Text = DateTime.Now.ToString()+" Tabla "+Table+" Procesada, Registros: "+Conta+" - Errores: "+ErrCount+'\r'+'\n'+pLog.Text;
			pProcess.Text="";
			System.Windows.Forms.Application.DoEvents();
		}

		/// <summary>
		/// Replaces this table's row in fecha_proceso with the current server time and ignores any
		/// error.
		/// </summary>
		private void FechasProceso(string tabla)
		{
			DBControl DB = new DBControl(pDsnD);
			
			try{DB.Execute ( "delete fecha_proceso where tabla='"+tabla+"'");}
			catch {}
			try {DB.Execute ("insert into fecha_proceso ( tabla, fecha ) Values ('"+tabla+"', getdate() ) ");}
			catch {}
			System.Windows.Forms.Application.DoEvents();
		}

		/// <summary>
		/// Copies each source field into the destination column of the same name. For a string
		/// column, a bit field becomes "1" or "0" (null gives "0"), and other text is cut to
		/// MaxLength; other column types take the value as it is. A failure on one field, including
		/// a missing column, is logged and the remaining fields are still copied.
		/// </summary>
		private void AsignData(System.Data.SqlClient.SqlDataReader Origen, System.Data.DataRow Destino, System.Data.DataTable Table)
		{
			for (int reg1=0; reg1<Origen.FieldCount;reg1++)
			{
				try
				{
					switch (Table.Columns[Origen.GetName(reg1)].DataType.ToString())
					{
						case "System.String" :
							if (Origen.GetDataTypeName(reg1)=="bit") Destino[Origen.GetName(reg1)]= (Origen.IsDBNull(reg1)? "0" : (Origen.GetBoolean(reg1)?"1":"0"));
							else {
								string temp = Origen[reg1].ToString();
								Destino[Origen.GetName(reg1)]= (temp.Length>Table.Columns[Origen.GetName(reg1)].MaxLength? temp.Substring(0,Table.Columns[Origen.GetName(reg1)].MaxLength): temp);
							}
							break;
						case "System.DateTime" :
							Destino[Origen.GetName(reg1)]= Origen[reg1];
							break;
						default:
							Destino[Origen.GetName(reg1)]= Origen[reg1];
							break;
					}
				}
				catch (Exception e)
				{
					Log.AddError("Error al Copiar Campo '"+Origen.GetName(reg1)+"', Origen: "+Origen.GetDataTypeName(reg1)+" a "+Table.Columns[Origen.GetName(reg1)]?.DataType.ToString()+'\r'+'\n'+e.ToString());
				}
			}
		}
	}
}
