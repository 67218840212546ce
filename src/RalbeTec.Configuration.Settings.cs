/*
 * Holds process-wide connection settings. InitializeLogonSettings must load the connection string
 * before CreateConnection can reach the database.
 */
using System;
using System.Data.SqlClient;
using System.IO;

namespace RalbeTec.Configuration
{
    public static class Settings
    {
        private static string _connectionString = String.Empty;

        public static string ApplicationName { get; set; }

        public static RalbeTec.Core.Product Product { get; set; }

        // Logon.dbc holds the connection string to the product's database; a missing file throws.
        public static void InitializeLogonSettings(string path)
        {
            // Trim drops surrounding whitespace, such as a trailing newline, before the string is
            // parsed.
            _connectionString = File.ReadAllText(path).Trim();
        }

        public static SqlConnection CreateConnection()
        {
            // ApplicationName replaces any name in the file; each call returns a new connection
            // the caller must dispose.
            var builder = new SqlConnectionStringBuilder(_connectionString) { ApplicationName = ApplicationName };
            return new SqlConnection(builder.ConnectionString);
        }
    }
}
