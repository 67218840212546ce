/*
 * Reads customization values by key from the Customization table, using a new connection from
 * Settings.CreateConnection on each read, so Settings must be initialized first. ReadBoolean calls
 * ReadString and parses its text, so both share the same fallback to a caller-supplied default.
 */
using System;

namespace RalbeTec.Configuration
{
    public class Customization
    {
        public static Customization Create()
        {
            return new Customization();
        }

        // Reads Value from the Customization table by CustKey; the default when the key is absent.
        public string ReadString(string key, string defaultValue)
        {
            using (var conn = Settings.CreateConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Value FROM Customization WHERE CustKey = @CustKey";
                cmd.Parameters.AddWithValue("@CustKey", key);
                conn.Open();
                var value = cmd.ExecuteScalar();
                // ExecuteScalar yields null when no row matches and DBNull when the row's Value is
                // NULL; both return the default.
                return value == null || value is DBNull ? defaultValue : Convert.ToString(value);
            }
        }

        public bool ReadBoolean(string key, bool defaultValue)
        {
            bool value;
            // A null default makes a missing key fail TryParse; text other than true or false (any
            // case) also falls back.
            return Boolean.TryParse(ReadString(key, null), out value) ? value : defaultValue;
        }
    }
}
