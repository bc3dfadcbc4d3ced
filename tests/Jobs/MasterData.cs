using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Shared setup for the job tests: calls over the host's API, searches, plain SQL reads, and master
    /// data (a pack, a lot template, an owner, a SKU) made through the services with keys unique per run.
    /// </summary>
    public static class MasterData
    {
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("ConnectionStrings__scmwms") ?? "Server=127.0.0.1;Port=3306;Database=scmwms;User=scmwms;Password=scmwms;";

        /// <summary>A key unique to this run, starting with prefix.</summary>
        public static string Key(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();

        /// <summary>POSTs body as JSON to /api/{path}; asserts success and gives the answer (null when empty).</summary>
        public static async Task<JToken> Post(this HttpClient client, string path, object body = null)
        {
            var (ok, text) = await TryPost(client, path, body);
            Assert.True(ok, path + ": " + text);
            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }

        /// <summary>POSTs and gives whether it succeeded with the answer's text (the {error} of a refusal).</summary>
        public static async Task<(bool ok, string text)> TryPost(this HttpClient client, string path, object body = null)
        {
            var content = new StringContent(body == null ? "" : JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = await client.PostAsync("/api/" + path, content);
            return (response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        }

        /// <summary>A search for rows whose field equals value (SearchParameters as the services take it).</summary>
        public static object Search(string field, string value, string sortField = null) => new
        {
            QueryModel = new { Items = new[] { new { Field = field, Method = "Equal", Value = value } } },
            PageInfo = new { CurrentPage = 1, PageSize = 50, SortField = sortField ?? field, SortDirection = "ASC" }
        };

        /// <summary>The first column of the first row of a parameterized query (null when no row).</summary>
        public static async Task<object> Scalar(string sql, params (string name, object value)[] parameters)
        {
            await using var connection = new MySqlConnection(ConnectionString);
            await connection.OpenAsync();
            await using var command = new MySqlCommand(sql, connection);
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value);
            var result = await command.ExecuteScalarAsync();
            return result is DBNull ? null : result;
        }

        /// <summary>The rows of a parameterized query, each row's columns joined by "|" (a decimal without trailing zeros, null as "").</summary>
        public static async Task<List<string>> Rows(string sql, params (string name, object value)[] parameters)
        {
            await using var connection = new MySqlConnection(ConnectionString);
            await connection.OpenAsync();
            await using var command = new MySqlCommand(sql, connection);
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value);
            await using var reader = await command.ExecuteReaderAsync();
            var rows = new List<string>();
            while (await reader.ReadAsync())
            {
                var columns = new List<string>();
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    var value = reader.GetValue(i);
                    columns.Add(value is decimal d ? d.ToString("0.######", CultureInfo.InvariantCulture) : value is DBNull ? "" : Convert.ToString(value, CultureInfo.InvariantCulture));
                }
                rows.Add(string.Join("|", columns));
            }
            return rows;
        }

        /// <summary>Runs a parameterized statement (test data that no served method creates).</summary>
        public static async Task Execute(string sql, params (string name, object value)[] parameters)
        {
            await using var connection = new MySqlConnection(ConnectionString);
            await connection.OpenAsync();
            await using var command = new MySqlCommand(sql, connection);
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value);
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>A pack named "pack {id}" with levels 1 (EA, 1) and 2 (CS, 12), saved by PackService.SavePack.</summary>
        public static async Task<string> Pack(HttpClient client)
        {
            var pack = Key("PK");
            Assert.Empty((JArray)await client.Post("PackService/SavePack", new[]
            {
                new
                {
                    PACK_ID = pack,
                    PACK_NAME = "pack " + pack,
                    PackDetailList = new object[]
                    {
                        new { PACK_LEVEL = "1", PACK_QTY = 1, UOM_ID = "EA" },
                        new { PACK_LEVEL = "2", PACK_QTY = 12, UOM_ID = "CS" }
                    }
                }
            }));
            return pack;
        }

        /// <summary>An owner with its own pack and lot template, saved by OwnerService.SaveOwnerAndLotAttr.</summary>
        public static async Task<string> Owner(HttpClient client)
        {
            var owner = Key("OW");
            var pack = await Pack(client);
            var template = Key("LT");
            Assert.Empty((JArray)await client.Post("LotTemplateService/SaveLotTemplate", new[] { new { LOT_TEMPLATE_ID = template } }));
            Assert.True((bool)await client.Post("OwnerService/SaveOwnerAndLotAttr",
                new { OWNER_ID = owner, OWNER_NAME = "owner " + owner, WH_ID = "W1", PACK_ID = pack, LOT_TEMPLATE_ID = template }));
            return owner;
        }

        /// <summary>
        /// A SKU of owner with a pack of its own and the owner's lot template, saved by SkuService.SaveSku.
        /// </summary>
        public static async Task<string> Sku(HttpClient client, string owner)
        {
            var sku = Key("SK");
            var pack = await Pack(client);
            Assert.Empty((JArray)await client.Post("SkuService/SaveSku", new[] { new { OWNER_ID = owner, SKU_ID = sku, SKU_NAME = "sku " + sku, PACK_ID = pack, WH_ID = "W1" } }));
            return sku;
        }
    }
}
