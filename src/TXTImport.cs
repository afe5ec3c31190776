/*
 * Loads a semicolon-delimited text file into a table with one insert per line. Start empties the
 * target table, after first emptying the DeleteFK table when one is named. PrepararData then turns
 * each line into a parenthesised value list according to the DataType descriptors, and that list
 * is inserted under the column list built from Field. Failed inserts are logged and counted, and
 * the table is stamped in fecha_proceso at the end.
 */
using System;

namespace CalmeVia
{
	public class TXTImport
	{
		private const String Delimitador = ";";
		private string pDSN;
		private System.Windows.Forms.Label pProcess;
		private System.Windows.Forms.TextBox pLog;

		public TXTImport(string DSN, System.Windows.Forms.Label Process, System.Windows.Forms.TextBox Log)
		{
			pDSN=DSN;
			pProcess=Process;
			pLog=Log;
		}

		public void DeleteSync(string TableD)
		{
			DBControl DB = new DBControl(pDSN);
			DB.Execute("delete "+TableD);
		}
		
		public void Start(string Table, string[] Field, string[] DataType, string FileName, string DeleteFK)
		{
			DBControl DB = new DBControl(pDSN);
			string line;
			string input;
			int Conta=0;
			int ErrCount=0;

			string Fields="";
			// Empty Field entries are skipped, and PrepararData likewise skips empty DataType
			// entries, so the non-empty entries of the two arrays must line up in order.
			for (int i=0; i<Field.Length;i++)
				if (Field[i]!="")
				{
					if (Fields.Length>0) Fields+=" , ";
					Fields+=Field[i];
				}

			if (!System.IO.File.Exists(FileName)) Log.AddError (FileName+" does not exist!");
			else
			{
				if (DeleteFK!="")DB.Execute("delete "+DeleteFK);
				DB.Execute("delete "+Table);
				
				System.IO.FileStream fs = new System.IO.FileStream(FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
				System.IO.StreamReader Reader = new System.IO.StreamReader(fs);
				while (Reader.Peek()>-1) 
				{
					line=Reader.ReadLine();
					input=this.PrepararData(line, DataType, Conta);

					try
					{
						DB.Execute("insert into "+Table+" ( "+Fields+") Values "+input);
					}
					catch (Exception e)
					{
						Log.AddError("Error al Insertar en Registro: "+Conta+'\r'+'\n'+e.ToString());
						ErrCount++;
					}
					Conta++;
					if ((Conta % 100)==0)
					{
						pProcess.Text = Table+"  Registro: "+Conta;
						System.Windows.Forms.Application.DoEvents();
					}
				}
				Reader.Close();
				FechasProceso(Table);
				pLog.Text = DateTime.Now.ToString()+" Tabla "+Table+" Procesada, Registros: "+Conta+" - Errores: "+ErrCount+'\r'+'\n'+pLog.Text;
				pProcess.Text="";
				System.Windows.Forms.Application.DoEvents();
			}
		}

		private string DobleComillaSimple(string A)
		{
			return(A.Replace("'","''"));
		}

		/// <summary>
		/// Each non-empty DataType entry has the form index,code[,parameters]: index picks the
		/// token from the split line, and code chooses the conversion. The converted values are
		/// joined with commas inside parentheses.
		/// </summary>
		private string PrepararData (string input, string[] DataType, int Registro)
		{
			string result="";
			string[] tokens;
			string token="";
			tokens=input.Split(Delimitador.ToCharArray());
			for (int i=0; i<DataType.Length; i++)
				if (DataType[i]!="")
				{
					if (result.Length>0) result+=" , ";
					else result=" ( ";
					try 
					{
						string[] Formato;
						Formato=DataType[i].Split(",".ToCharArray());
						token=tokens[System.Convert.ToInt64(Formato[0])]; // Valor del Dato
					
						int i1;
						int i2;

						//Ref Strings ( token, Referencia a tabla, Campo de Id, Campo de texto)
						
						switch (Formato[1])
						{
							//Integer
							case "I":
								result+=System.Convert.ToInt64(token);
								break;
							case "R":
								// Parsed with the current culture but written with the invariant
								// one, so the SQL always gets a dot as the decimal separator.
								result+=System.Convert.ToDouble(token).ToString(System.Globalization.CultureInfo.InvariantCulture);
								break;
							case "S":
								if (Formato.Length>2)
								{
									i1=System.Convert 
										.ToInt32(Formato[2]);
									// An optional third part caps the length: 2,S,3 turns abcdef
									// into 'abc'.
									result+="'"+DobleComillaSimple(token.Length>i1?token.Substring(0,i1):token)+"'";
								}
								else result+="'"+DobleComillaSimple(token)+"'";
								break;
							case "Q":
								if (Formato.Length==4)
								{
									i1=System.Convert 
										.ToInt32(Formato[2]);
									i2=System.Convert 
										.ToInt32(Formato[3]);
									// Takes i2 characters from offset i1, or the rest of the token
									// when it is shorter: with 0,Q,2,3, ABCDEFG gives 'CDE' and
									// ABCD gives 'CD'.
									result+="'"+DobleComillaSimple(token.Length>i1+i2?token.Substring(i1,i2):token.Substring(i1))+"'";
								}
								else result+="'"+DobleComillaSimple(token)+"'";
								break;
							case "M":
								if (Formato.Length==4)
								{
									i1=System.Convert 
										.ToInt32(Formato[2]);
									i2=System.Convert 
										.ToInt32(Formato[3]);
									// Same cut as Q, but the piece is written as an unquoted
									// integer.
									input=token.Length>i1+i2?token.Substring(i1,i2):token.Substring(i1);
								}
								else input=token;
								result+=System.Convert.ToInt64(input); 
								break;
							//Date
							case "D":
								// The token is yyyyMMdd; a 00 month or day becomes 01, and all
								// zeros give null. A year starting with 00 gets 19 when its third
								// digit is above 5 and 20 otherwise: 00970300 becomes { d
								// '1997-03-01' } and 00120000 becomes { d '2012-01-01' }.
								String year=token.Substring(0,4);
								String month=token.Substring(4,2)=="00"?"01":token.Substring(4,2);
								String day=token.Substring(6,2)=="00"?"01":token.Substring(6,2);
								if (token!="00000000")
								{
									if (year.Substring(0,2)=="00")
										if (year.Substring(2,1).ToCharArray()[0]>'5') year="19"+year.Substring(2,2);
										else year="20"+year.Substring(2,2);
									result+="{ d '"+year+"-"+month+"-"+day+"' }";									
								}
								else result+="null";									
								break;
							case "L":
								// Parts 2 to 4 name the referenced table, its id column and its
								// text column. The token is looked up by text and its id is
								// written; unknown text is added under a random unused id from
								// GetKey, and a blank token gives null.
								if (token.Trim()=="")result+="null";
								else
								{
									DBControl DB = new DBControl(pDSN);
									string RefTable=Formato[2];
									string RefId=Formato[3];
									string RefCampo=Formato[4];
									System.Data.SqlClient.SqlDataReader R=DB.Query("select "+RefId+" from "+RefTable+" where "+RefCampo+"='"+DobleComillaSimple(token)+"'");
									if (R.Read()) result+=R[RefId];
									else 
									{
										
										int RefIdValue=DB.GetKey(RefTable,RefId);
										DB.Execute("insert into "+RefTable+" ("+RefId+","+RefCampo+") values("+RefIdValue+",'"+DobleComillaSimple(token)+"')");
										// Execute leaves myConn open, so it is closed here; reader
										// R uses its own connection.
										DB.myConn.Close();
										result +=RefIdValue;
									}
									R.Close();
								}
								break;
						}
					}
					catch (Exception e) 
					{
						Log.AddError("Error al Convertir Dato: '"+token+"' Formato: '"+DataType[i]+"' Registro:'"+Registro+"' Campo: '"+i+"'"+'\r'+'\n'+e.ToString());
					}
				}
			result+=" ) ";
			return(result);
		}

		private void FechasProceso(string tabla)
		{
			DBControl DB = new DBControl(pDSN);
			
			try{DB.Execute ( "delete fecha_proceso where tabla='"+tabla+"'");}
			catch {}
			try {DB.Execute ("insert into fecha_proceso ( tabla, fecha ) Values ('"+tabla+"', getdate() ) ");}
			catch {}
			System.Windows.Forms.Application.DoEvents();
		}
	}
}
