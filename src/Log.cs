/*
 * Appends a timestamped line to Errors.Log or Info.Log in the application's startup directory,
 * opening and closing the file on every call so nothing stays locked between entries.
 */
using System;

namespace CalmeVia
{

	public class Log
	{
		public Log()
		{

		}

		public static void AddError(string Texto)
		{
	
			// ReadWrite sharing lets the file open while another reader or writer holds it.
			System.IO.FileStream LogStream = new System.IO.FileStream(System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "Errors.Log"), System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
			System.IO.StreamWriter FileWriter = new System.IO.StreamWriter(LogStream);
			FileWriter.WriteLine(System.DateTime.Now.ToString() + " " + Texto);
			FileWriter.Flush();
			FileWriter.Close();
		}

		public static void AddInfo(string Texto)
		{
	
			System.IO.FileStream LogStream = new System.IO.FileStream(System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "Info.Log"), System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
			System.IO.StreamWriter FileWriter = new System.IO.StreamWriter(LogStream);
			FileWriter.WriteLine(System.DateTime.Now.ToString() + " " + Texto);
			FileWriter.Flush();
			FileWriter.Close();
		}

	}
}
