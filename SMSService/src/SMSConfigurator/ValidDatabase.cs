using System;
using System.Data.OleDb;

namespace SMSConfigurator
{
	/// <summary>
	/// Checks that a connection opens and that every table the SMS service reads and writes can be
	/// queried. Never throws; the connection is left closed.
	/// </summary>
	public class ValidDatabase
	{
		private static readonly string[] tables = {
			"GroupSMSList", "RecipientList", "RecipientGroupRelations", "GroupSMSStates",
			"SimpleSMSList", "SimpleSMSStates", "ReceivedSMSList" };

		public static bool Validate(OleDbConnection connection)
		{
			try
			{
				connection.Open();
				foreach (string table in tables)
				{
					OleDbCommand command = connection.CreateCommand();
					command.CommandText = "SELECT COUNT(*) FROM " + table;
					command.ExecuteReader().Close();
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				connection.Close();
			}
		}
	}
}
