using System;
using System.Configuration;
using System.Data.OleDb;

/// <summary>
/// The web client's users, read from UserList of the SMS database named by the "SMSServer"
/// connection string of web.config.
/// </summary>
public class SMSWebService
{
    private OleDbConnection CreateConnection()
    {
        return new OleDbConnection(ConfigurationManager.ConnectionStrings["SMSServer"].ConnectionString);
    }

    /// <summary>
    /// Returns the ID of the user with this nick and password hash, or -1 when none matches.
    /// </summary>
    public int IsUserDataCorrect(string userName, string md5Password)
    {
        OleDbConnection connection = CreateConnection();
        try
        {
            connection.Open();
            OleDbCommand command = connection.CreateCommand();
            command.CommandText = "SELECT ID FROM UserList WHERE usNick = ? AND usPassword = ?";
            command.Parameters.AddWithValue("@usNick", userName);
            command.Parameters.AddWithValue("@usPassword", md5Password);
            OleDbDataReader reader = command.ExecuteReader();
            int userID = reader.Read() ? reader.GetInt32(0) : -1;
            reader.Close();
            return userID;
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Returns the full name of the user, or an empty string for an unknown ID.
    /// </summary>
    public string GetUserName(int userID)
    {
        OleDbConnection connection = CreateConnection();
        try
        {
            connection.Open();
            OleDbCommand command = connection.CreateCommand();
            command.CommandText = "SELECT usFullName FROM UserList WHERE ID = ?";
            command.Parameters.AddWithValue("@ID", userID);
            OleDbDataReader reader = command.ExecuteReader();
            string userName = reader.Read() ? reader.GetString(0) : string.Empty;
            reader.Close();
            return userName;
        }
        finally
        {
            connection.Close();
        }
    }
}
