using System;
using System.IO;
using MySqlConnector;

namespace SCM.WMS7.Host
{
    /// <summary>
    /// Creates the warehouse database's tables and views from the schema that ships with the service
    /// layer (src/SCM.WMS7.Model/Schema/scmwms.sql) when the database holds no table yet, and (re)creates
    /// the stored procedures of Schema/procedures.sql.
    /// </summary>
    public static class SchemaSetup
    {
        public static string ScriptPath => Path.Combine(AppContext.BaseDirectory, "SCM.WMS7.Model", "Schema", "scmwms.sql");

        /// <summary>The stored procedures that src/ calls (CALL SP_...), kept apart from the generated tables and views.</summary>
        public static string ProceduresPath => Path.Combine(AppContext.BaseDirectory, "SCM.WMS7.Model", "Schema", "procedures.sql");

        /// <summary>Returns true when it created the schema, false when the database already had tables.</summary>
        public static bool EnsureCreated(string connectionString)
        {
            using var connection = new MySqlConnection(connectionString);
            connection.Open();
            // One start at a time sets the database up (two hosts started together over one database).
            using (var wait = new MySqlCommand("SELECT GET_LOCK(CONCAT(DATABASE(), '.schema'), 600)", connection))
                wait.ExecuteScalar();
            using var count = new MySqlCommand("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE()", connection);
            var created = Convert.ToInt64(count.ExecuteScalar()) == 0;
            if (created)
            {
                using var create = new MySqlCommand(File.ReadAllText(ScriptPath), connection) { CommandTimeout = 600 };
                create.ExecuteNonQuery();
            }
            // The stored procedures (CREATE OR REPLACE), on every start, so a database made before them has them too.
            if (File.Exists(ProceduresPath))
            {
                using var procedures = new MySqlCommand(File.ReadAllText(ProceduresPath), connection) { CommandTimeout = 600 };
                procedures.ExecuteNonQuery();
            }
            using (var release = new MySqlCommand("SELECT RELEASE_LOCK(CONCAT(DATABASE(), '.schema'))", connection))
                release.ExecuteScalar();
            return created;
        }
    }
}
