using System;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SMSServer.Tests
{
	/// <summary>
	/// Test helpers: a database made from the shipped schema, SQL on it, and the modem stand-in.
	/// </summary>
	public static class TestDatabase
	{
		/// <summary>
		/// This is two levels above the test assembly's folder, and every other path here is taken
		/// relative to it.
		/// </summary>
		public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../.."));

		public static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "smstest-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		public static string Create(string folder)
		{
			string file = Path.Combine(folder, "SMSServer.mdb");
			File.WriteAllBytes(file, new byte[0]);
			Execute(file, File.ReadAllText(Path.Combine(Root, "SMSService/src/SMSService/SMSServer.sql")));
			return file;
		}

		public static OleDbConnection Connect(string file)
		{
			return new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0; Data Source='" + file + "'");
		}

		public static void Execute(string file, string sql, params object[] values)
		{
			OleDbConnection connection = Connect(file);
			connection.Open();
			OleDbCommand command = connection.CreateCommand();
			command.CommandText = sql;
			// Values bind to the '?' marks by position, in the order given.
			foreach (object value in values)
				command.Parameters.AddWithValue("?", value);
			command.ExecuteNonQuery();
			connection.Close();
		}

		public static string Scalar(string file, string sql)
		{
			OleDbConnection connection = Connect(file);
			connection.Open();
			OleDbCommand command = connection.CreateCommand();
			command.CommandText = sql;
			OleDbDataReader reader = command.ExecuteReader();
			// The result is null when there is no row or the first column is NULL.
			string value = reader.Read() && !reader.IsDBNull(0) ? Convert.ToString(reader.GetValue(0)) : null;
			reader.Close();
			connection.Close();
			return value;
		}

		/// <summary>
		/// Starts the modem stand-in on a new port link in the folder and waits for the link.
		/// </summary>
		public static Process StartModem(string port, string arguments)
		{
			Process modem = Process.Start(new ProcessStartInfo("bash",
				string.Format("\"{0}/stubs/GSMModem/start-modem\" \"{1}\" {2}", Root, port, arguments)) { UseShellExecute = false });
			// Polls every 100 ms, for about 5 seconds at most, until the port link exists; the
			// process is returned even if the link never appears.
			for (int i = 0; i < 50 && !File.Exists(port); i++)
				Thread.Sleep(100);
			return modem;
		}
	}
}
