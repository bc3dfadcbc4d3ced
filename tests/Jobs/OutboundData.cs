using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Shared setup of the outbound, VAS and billing job tests: one owner (OwnerService), with its pack, SKU, SKU
    /// rule and outbound flow for order type SO (parameterized SQL: their save services need data these tests do not
    /// own), keyed uniquely per run; calls to the host and plain SQL reads.
    /// </summary>
    public class OutboundData
    {
        public const string OrderType = "SO";

        private readonly HostFixture host;

        public string Run { get; } = Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper();

        public string Owner => "O" + Run;

        public string Sku => "S" + Run;

        public string Pack => "P" + Run;

        private OutboundData(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// An owner with a pack (EA 1, CS 10), an active SKU allocated by a one-line allocate rule, and an SO flow New, Allocate, Pick, Shipping, Closed,
        /// Cancelled; the order status, order step and invoice status codes (SysCodeService), which the status
        /// roll-back, the order steps and the receivables read.
        /// </summary>
        public static async Task<OutboundData> Create(HostFixture host)
        {
            var data = new OutboundData(host);
            Assert.True((bool)await data.Post("OwnerService/SaveOwnerAndLotAttr", new { OWNER_ID = data.Owner, OWNER_NAME = data.Owner }));
            await data.Exec("INSERT INTO pack (PACK_ID, WH_ID) VALUES (@p, 'T1.W1');" +
                            "INSERT INTO pack_detail (PACK_ID, PACK_LEVEL, QTY, PACK_QTY, UOM, UOM_ID, UOM_RATE, WH_ID) VALUES " +
                            "(@p, '1', 1, 1, 'EA', 'EA', 1, 'T1.W1'), (@p, '3', 10, 10, 'CS', 'CS', 10, 'T1.W1');" +
                            "INSERT INTO sku (OWNER_ID, SKU_ID, PACK_ID, IS_ACTIVE, WH_ID, SKU_NAME) VALUES (@o, @s, @p, 'Y', 'T1.W1', @s);" +
                            "INSERT INTO allocate_rule (ALLOCATE_RULE_ID, IS_ACTIVE) VALUES (@o, 'Y');" +
                            "INSERT INTO allocate_rule_detail (ALLOCATE_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE) VALUES (@o, 1, 1, 'Y');" +
                            "INSERT INTO sku_rule (OWNER_ID, SKU_ID, ALLOCATE_RULE_ID) VALUES (@o, @s, @o);" +
                            "INSERT INTO owner_op_setting (OOPS_GUID, OWNER_ID, ORDER_TYPE_SC, IS_ACTIVE, IS_MANUL, WH_ID, IS_REVIEW, IS_LOADING, IS_WAVE, IS_STOCKUP, IS_HANDOVER, IS_WEIGHT) " +
                            "VALUES (@o, @o, @t, 'Y', 'Y', 'T1.W1', 'N', 'N', 'N', 'N', 'N', 'N');" +
                            "INSERT INTO owner_op_setting_list (GUID, OOPS_GUID, EXECUTE_STEP_SC, SEQ_NO, WH_ID) VALUES " +
                            "(CONCAT(@o, '-10'), @o, 10, 10, 'T1.W1'), (CONCAT(@o, '-20'), @o, 20, 20, 'T1.W1'), " +
                            "(CONCAT(@o, '-30'), @o, 30, 30, 'T1.W1'), (CONCAT(@o, '-60'), @o, 60, 40, 'T1.W1'), " +
                            "(CONCAT(@o, '-150'), @o, 150, 50, 'T1.W1'), (CONCAT(@o, '-160'), @o, 160, 60, 'T1.W1');",
                ("@p", data.Pack), ("@o", data.Owner), ("@s", data.Sku), ("@t", OrderType));
            foreach (var type in new[] { "OrderStatus", "ExecuteOpStep" })
                foreach (var code in new[] { "10", "20", "30", "60", "150", "160" })
                    Assert.True((bool)await data.Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = type, SYS_CODE = code, IS_ACTIVE = "Y" }));
            foreach (var code in new[] { "10", "20", "30" })
                Assert.True((bool)await data.Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "BillingInvoiceStatus", SYS_CODE = code, IS_ACTIVE = "Y" }));
            // The number generator's keys of the receivables and their statements (NEXT_NUMBER_GEN), kept when present.
            foreach (var (key, prefix) in new[] { ("BILLING_RECEIVABLE", "RV"), ("BILLING_REC_STATEMENT", "RS") })
                await data.Exec("INSERT IGNORE INTO next_number_gen (KEY_NAME, ALPHA_PREFIX, BUFFER_SIZE, IS_DATE_BASED, IS_GUID, IS_INCREASE_LENGTH, IS_REF_TO_TABLE, " +
                                "IS_RESET_MONTH, IS_RESET_YEAR, LEADING_ZEROS, NEXT_NUMBER, TOTAL_LENGTH, WH_ID) VALUES (@k, @p, 1, 'N', 'N', 'Y', 'N', 'N', 'N', 'Y', 0, 8, 'T1.W1')",
                    ("@k", key), ("@p", prefix));
            return data;
        }

        /// <summary>A new SO of the owner with one line of the SKU (quantity in EA), through ShippingOrderService.CreateOrder.</summary>
        public async Task<string> CreateOrder(decimal qty, string orderId = null)
        {
            orderId ??= "SO" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();
            var id = (string)await Post("ShippingOrderService/CreateOrder", new
            {
                SHIPPING_ORDER_ID = orderId,
                OWNER_ID = Owner,
                ORDER_TYPE_SC = OrderType,
                ShippingOrderDetailList = new[] { new { SKU_ID = Sku, ORDER_QTY = qty } }
            });
            Assert.Equal(orderId, id);
            return id;
        }

        /// <summary>POST /api/{path} with a JSON body; asserts success and gives the parsed answer (null when empty).</summary>
        public async Task<JToken> Post(string path, object body)
        {
            var (ok, answer) = await Try(path, body);
            Assert.True(ok, answer?.ToString());
            return answer;
        }

        /// <summary>POST /api/{path}; whether it succeeded, and the parsed answer (the {error, type} object on failure).</summary>
        public async Task<(bool, JToken)> Try(string path, object body)
        {
            var response = await host.Client.PostAsync("/api/" + path,
                new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            return (response.IsSuccessStatusCode, string.IsNullOrEmpty(text) ? null : JToken.Parse(text));
        }

        public async Task Exec(string sql, params (string, object)[] args)
        {
            await using var connection = await Open();
            await using var command = Command(connection, sql, args);
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>The first column of the first row, or null.</summary>
        public async Task<object> Scalar(string sql, params (string, object)[] args)
        {
            await using var connection = await Open();
            await using var command = Command(connection, sql, args);
            var value = await command.ExecuteScalarAsync();
            return value is DBNull ? null : value;
        }

        private async Task<MySqlConnection> Open()
        {
            var connection = new MySqlConnection(host.App.Services.GetRequiredService<IConfiguration>().GetConnectionString("scmwms"));
            await connection.OpenAsync();
            return connection;
        }

        private static MySqlCommand Command(MySqlConnection connection, string sql, (string, object)[] args)
        {
            var command = new MySqlCommand(sql, connection);
            foreach (var (name, value) in args)
                command.Parameters.AddWithValue(name, value);
            return command;
        }
    }
}
