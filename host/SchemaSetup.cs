using System;
using System.IO;
using MySqlConnector;

namespace SCM.WMS7.Host
{
    /// <summary>
    /// Creates the warehouse database's tables and views from the schema that ships with the service
    /// layer (src/SCM.WMS7.Model/Schema/scmwms.sql) when the database holds no table yet.
    /// </summary>
    public static class SchemaSetup
    {
        public static string ScriptPath => Path.Combine(AppContext.BaseDirectory, "SCM.WMS7.Model", "Schema", "scmwms.sql");

        /// <summary>Returns true when it created the schema, false when the database already had tables.</summary>
        public static bool EnsureCreated(string connectionString)
        {
            using var connection = new MySqlConnection(connectionString);
            connection.Open();
            using var count = new MySqlCommand("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE()", connection);
            if (Convert.ToInt64(count.ExecuteScalar()) > 0)
                return false;
            using var create = new MySqlCommand(File.ReadAllText(ScriptPath), connection) { CommandTimeout = 600 };
            create.ExecuteNonQuery();
            return true;
        }
    }
}
