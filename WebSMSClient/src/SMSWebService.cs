using System;
using System.Configuration;
using System.Data.OleDb;

/// <summary>
/// The web client's users, read from UserList of the SMS database named by the "SMSServer"
/// connection string of web.config.
/// </summary>
public class SMSWebService
{
    /// <summary>
    /// Returns the ID of the user with this nick and password hash, or -1 when none matches.
    /// </summary>
    public int IsUserDataCorrect(string userName, string md5Password)
    {
        object userID = ReadFirstValue("SELECT ID FROM UserList WHERE usNick = ? AND usPassword = ?", userName, md5Password);
        return userID == null ? -1 : Convert.ToInt32(userID);
    }

    /// <summary>
    /// Returns the full name of the user, or an empty string for an unknown ID.
    /// </summary>
    public string GetUserName(int userID)
    {
        return (string)ReadFirstValue("SELECT usFullName FROM UserList WHERE ID = ?", userID) ?? string.Empty;
    }

    /// <summary>
    /// The first column of the first row the query gives for these positional values, or null.
    /// </summary>
    private object ReadFirstValue(string sql, params object[] values)
    {
        OleDbConnection connection = new OleDbConnection(ConfigurationManager.ConnectionStrings["SMSServer"].ConnectionString);
        try
        {
            connection.Open();
            OleDbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (object value in values)
                command.Parameters.AddWithValue("?", value);
            OleDbDataReader reader = command.ExecuteReader();
            object first = reader.Read() ? reader.GetValue(0) : null;
            reader.Close();
            return first;
        }
        finally
        {
            connection.Close();
        }
    }
}
