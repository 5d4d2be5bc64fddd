// Stand-in for the Access database engine (Jet/ACE OLE DB provider), which can't be had under
// Mono on Linux: the System.Data.OleDb members the project calls, handed on to SQLite through
// Mono.Data.Sqlite. "Provider=" is ignored, "Data Source='...'" names the database file, and a
// missing file is an OleDbException. Access's CDate(text) is a SQLite function returning ISO text.
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public class OleDbException : Exception
	{
		public OleDbException(string message, Exception inner) : base(message, inner) { }
	}

	public class OleDbConnection : IDisposable
	{
		private SqliteConnection connection;

		static OleDbConnection() { SqliteFunction.RegisterFunction(typeof(CDateFunction)); }

		public OleDbConnection() { ConnectionString = string.Empty; }

		public OleDbConnection(string connectionString) { ConnectionString = connectionString; }

		public string ConnectionString { get; set; }

		internal SqliteConnection Inner { get { return connection; } }

		public void Open()
		{
			string file = null;
			foreach (string part in ConnectionString.Split(';'))
			{
				int index = part.IndexOf('=');
				if (index > 0 && part.Substring(0, index).Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
					file = part.Substring(index + 1).Trim().Trim('\'', '"');
			}
			// As in ADO.NET, |DataDirectory| stands for the application's data folder (App_Data).
			string dataDirectory = AppDomain.CurrentDomain.GetData("DataDirectory") as string;
			if (file != null && dataDirectory != null)
				file = file.Replace("|DataDirectory|", dataDirectory);
			if (string.IsNullOrEmpty(file) || !File.Exists(file))
				throw new OleDbException(string.Format("Could not find file '{0}'.", file), null);
			Close();
			connection = new SqliteConnection("Data Source=" + file + ";FailIfMissing=True");
			OleDbCommand.Wrap(connection.Open);
		}

		public void Close()
		{
			if (connection != null)
				connection.Dispose();
			connection = null;
		}

		public void Dispose() { Close(); }

		public OleDbCommand CreateCommand() { return new OleDbCommand(this); }

		public OleDbTransaction BeginTransaction()
		{
			if (connection == null)
				throw new InvalidOperationException("The connection is not open.");
			SqliteTransaction transaction = null;
			OleDbCommand.Wrap(delegate { transaction = connection.BeginTransaction(); });
			return new OleDbTransaction(transaction);
		}
	}

	public class OleDbTransaction
	{
		private SqliteTransaction transaction;

		internal OleDbTransaction(SqliteTransaction transaction) { this.transaction = transaction; }

		public void Commit() { OleDbCommand.Wrap(transaction.Commit); }

		public void Rollback() { OleDbCommand.Wrap(transaction.Rollback); }
	}

	public class OleDbParameterCollection
	{
		internal System.Collections.Generic.List<object> Values = new System.Collections.Generic.List<object>();

		// OLE DB parameters are positional ("?"): the name is not used.
		public void AddWithValue(string parameterName, object value) { Values.Add(value); }
	}

	public class OleDbCommand
	{
		private OleDbConnection connection;

		internal OleDbCommand(OleDbConnection connection)
		{
			this.connection = connection;
			Parameters = new OleDbParameterCollection();
		}

		public string CommandText { get; set; }

		public OleDbParameterCollection Parameters { get; private set; }

		public OleDbTransaction Transaction { get; set; }

		private SqliteCommand Create()
		{
			if (connection.Inner == null)
				throw new InvalidOperationException("The connection is not open.");
			SqliteCommand command = connection.Inner.CreateCommand();
			command.CommandText = CommandText;
			foreach (object value in Parameters.Values)
				command.Parameters.Add(new SqliteParameter { Value = value });
			return command;
		}

		public OleDbDataReader ExecuteReader()
		{
			SqliteDataReader reader = null;
			Wrap(delegate { reader = Create().ExecuteReader(); });
			return new OleDbDataReader(reader);
		}

		public int ExecuteNonQuery()
		{
			int count = 0;
			Wrap(delegate { count = Create().ExecuteNonQuery(); });
			return count;
		}

		// Every engine error surfaces as an OleDbException, as the callers catch it by type.
		internal static void Wrap(Action action)
		{
			try
			{
				action();
			}
			catch (DbException ex)
			{
				throw new OleDbException(ex.Message, ex);
			}
		}
	}

	public class OleDbDataReader
	{
		private SqliteDataReader reader;

		internal OleDbDataReader(SqliteDataReader reader) { this.reader = reader; }

		public bool HasRows { get { return reader.HasRows; } }

		public bool Read()
		{
			bool row = false;
			OleDbCommand.Wrap(delegate { row = reader.Read(); });
			return row;
		}

		public int GetOrdinal(string name) { return reader.GetOrdinal(name); }

		public int GetInt32(int i) { return Convert.ToInt32(reader.GetValue(i)); }

		public string GetString(int i) { return (string)reader.GetValue(i); }

		public object GetValue(int i) { return reader.GetValue(i); }

		public bool IsDBNull(int i) { return reader.IsDBNull(i); }

		public void Close() { reader.Close(); }
	}

	/// <summary>
	/// Access's CDate: the text parsed in the current culture, returned as stored dates are kept.
	/// </summary>
	[SqliteFunction(Name = "CDate", Arguments = 1, FuncType = FunctionType.Scalar)]
	public class CDateFunction : SqliteFunction
	{
		public override object Invoke(object[] args)
		{
			return DateTime.Parse(Convert.ToString(args[0]), CultureInfo.CurrentCulture).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
		}
	}
}
