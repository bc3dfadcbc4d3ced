/*
 * Tests the collaborative-share create, search, edit and delete cycle, the feature-lock status
 * lookup, and the conversion of status codes to text, all through the host's HTTP client. Each
 * test posts a request and checks the JSON reply. Refused requests are checked through TryPost's
 * failure flag and error text.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.MasterData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Quick-search and UI-helper jobs (JOBS.md part 13, Q1 and Q3) over HTTP.
    /// </summary>
    [Collection("host")]
    public class QuickSearchJobTests
    {
        /// <summary>
        /// The fixture is shared by the "host" collection, so titles and function ids are made
        /// unique with Key.
        /// </summary>
        private readonly HostFixture host;

        public QuickSearchJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task Q1_a_collaborative_share_is_created_found_by_its_title_edited_and_deleted()
        {
            var client = host.Client;
            // A unique title makes the search below match exactly the one share created here.
            var title = Key("CS");
            await client.Post("CollaborateShareService/Create", new { COLLABORATE_TITLE = title, COLLABORATE_DATA = "{\"menu\":\"receipt\"}", COLLABORATE_CONTENT = "first" });
            var share = Assert.Single((JArray)await client.Post("CollaborateShareService/Search", Search("COLLABORATE_TITLE", title)));
            Assert.Equal("first", (string)share["COLLABORATE_CONTENT"]);

            // Empty COLLABORATE_DATA is refused, and the error text names that field.
            var (ok, text) = await client.TryPost("CollaborateShareService/Create", new { COLLABORATE_TITLE = Key("CS"), COLLABORATE_DATA = "", COLLABORATE_CONTENT = "x" });
            Assert.False(ok);
            Assert.Contains("COLLABORATE_DATA", text);

            // Edit and Get address the share by the GUID returned from the search.
            await client.Post("CollaborateShareService/Edit", new { GUID = (string)share["GUID"], COLLABORATE_TITLE = title, COLLABORATE_DATA = "{}", COLLABORATE_CONTENT = "second" });
            Assert.Equal("second", (string)(await client.Post("CollaborateShareService/Get", new { guid = (string)share["GUID"] }))["COLLABORATE_CONTENT"]);
            await client.Post("CollaborateShareService/Delete", new { guid = (string)share["GUID"] });
            // After the delete, a search by the same title finds nothing.
            Assert.Empty((JArray)await client.Post("CollaborateShareService/Search", Search("COLLABORATE_TITLE", title)));
        }

        [Fact]
        public async Task Q3_feature_status_reports_the_lock_and_its_data_ids_and_refuses_an_unknown_feature()
        {
            var function = Key("FN");
            // The stored id list 'A,,B' has an empty entry between its commas.
            await Execute("INSERT INTO function_status (FUNCTION_ID, FUNCTION_NAME, IS_LOCKED, LOCKED_BY, DATA_ID_LIST) VALUES (@id, @name, 'Y', 'admin', 'A,,B')",
                ("@id", function), ("@name", "feature " + function));

            var status = await host.Client.Post("FunctionStatusProxyService/GetFunctionStatus", new { functionID = function });
            Assert.True((bool)status["IsLocked"]);
            Assert.Equal("feature " + function, (string)status["FunctionName"]);
            // The empty entry is dropped, so the list comes back as just A and B.
            Assert.Equal(new[] { "A", "B" }, ((JArray)status["DataIDList"]).ToObject<string[]>());

            // A new key matches no function_status row, so the lookup is refused with that message
            // key.
            var (ok, text) = await host.Client.TryPost("FunctionStatusProxyService/GetFunctionStatus", new { functionID = Key("FN") });
            Assert.False(ok);
            Assert.Contains("FunctionStatusProxyService_000017", text);
        }

        /// <summary>
        /// BaseInfoService.GetConvertValueStatusText gives the receipt's and the shipping order's status columns the texts
        /// of their code tables (ReceiptStatus, OrderStatus), as stored.
        /// </summary>
        [Fact]
        public async Task Q3_receipt_and_shipping_order_statuses_convert_by_their_code_tables()
        {
            // Each description is the type followed by the code, so the expected text is
            // predictable, for example "ReceiptStatus40".
            foreach (var (type, code) in new[] { ("ReceiptStatus", "40"), ("OrderStatus", "150") })
                await host.Client.Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = type, SYS_CODE = code, SYS_CODE_DESCR_CH = type + code, IS_ACTIVE = "Y" });

            // Items come back in the order of the properties, so index 0 is the receipt and index
            // 1 is the shipping order.
            var items = (JArray)await host.Client.Post("BaseInfoService/GetConvertValueStatusText", new
            {
                properties = new[] { new { EntityClassName = "receipt", PropertyName = "RECEIPT_STATUS_SC" }, new { EntityClassName = "shipping_order", PropertyName = "ORDER_STATUS_SC" } },
                whConfigDto = new { WH_GID = "T1.W1", WH_ID = "W1" }
            });

            // ConvertValues maps each stored code to its description text.
            Assert.Equal("ReceiptStatus40", (string)items[0]["ConvertValues"]["40"]);
            Assert.Equal("OrderStatus150", (string)items[1]["ConvertValues"]["150"]);
        }
    }
}
