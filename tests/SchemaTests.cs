/*
 * Checks that after the host has started, every table and view that the schema script creates
 * exists in the configured database. Names are taken from the script with a regex and compared,
 * ignoring case, against information_schema.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using SCM.WMS7.Host;
using Xunit;

namespace SCM.WMS7.Tests
{
    [Collection("host")]
    public class SchemaTests
    {
        private readonly HostFixture host;

        public SchemaTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void Host_start_leaves_every_table_and_view_of_the_schema_in_the_database()
        {
            var script = File.ReadAllText(SchemaSetup.ScriptPath);
            // Captures backtick-quoted names after "CREATE TABLE IF NOT EXISTS" or "CREATE [OR
            // REPLACE] VIEW"; names are lowercased on both sides so that case does not matter.
            var expected = Regex.Matches(script, @"CREATE (?:TABLE IF NOT EXISTS|(?:OR REPLACE )?VIEW) `(\w+)`")
                .Select(m => m.Groups[1].Value.ToLowerInvariant()).ToHashSet();
            // If the regex matches nothing, the final Except check would pass with nothing to
            // check.
            Assert.NotEmpty(expected);

            var connectionString = host.App.Services.GetRequiredService<IConfiguration>().GetConnectionString("scmwms");
            var actual = new HashSet<string>();
            using (var connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                // information_schema.tables lists both the tables and the views of the current
                // database.
                using var command = new MySqlCommand("SELECT table_name FROM information_schema.tables WHERE table_schema = DATABASE()", connection);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    actual.Add(reader.GetString(0).ToLowerInvariant());
            }
            // Only missing names fail the test; extra tables in the database are allowed.
            Assert.Empty(expected.Except(actual));
        }
    }
}
