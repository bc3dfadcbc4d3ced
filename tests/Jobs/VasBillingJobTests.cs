using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// VAS and billing jobs (JOBS.md V1-V4, B1-B5) over HTTP, on the shared setup of OutboundData.
    /// </summary>
    [Collection("host")]
    public class VasBillingJobTests
    {
        private readonly HostFixture host;

        public VasBillingJobTests(HostFixture host)
        {
            this.host = host;
        }

        private static object Search(string field, string value)
        {
            return new
            {
                QueryModel = new { Items = new[] { new { Field = field, Method = "Equal", Value = value } } },
                PageInfo = new { CurrentPage = 1, PageSize = 10, SortField = field, SortDirection = "ASC" }
            };
        }

        [Fact]
        public async Task V2_a_standard_assembly_order_takes_its_component_lines_from_the_active_bom()
        {
            var data = await OutboundData.Create(host);
            var component = "C" + data.Run;
            await data.Exec("INSERT INTO sku (OWNER_ID, SKU_ID, PACK_ID, IS_ACTIVE, WH_ID, SKU_NAME) VALUES (@o, @c, @p, 'Y', 'T1.W1', @c);" +
                            "INSERT INTO sku_rule (OWNER_ID, SKU_ID, IS_CONSUMABLES) VALUES (@o, @c, 'N');" +
                            "INSERT INTO bom (BOM_ID, OWNER_ID, SKU_ID, IS_ACTIVE) VALUES (@b, @o, @s, 'Y');" +
                            "INSERT INTO bom_detail (BOM_ID, COMPONENT_SKU_ID, COMPONENT_SKU_NAME, BOM_QTY, LINE_ID) VALUES (@b, @c, @c, 4, 1);" +
                            "INSERT IGNORE INTO next_number_gen (KEY_NAME, ALPHA_PREFIX, BUFFER_SIZE, IS_DATE_BASED, IS_GUID, IS_INCREASE_LENGTH, IS_REF_TO_TABLE, " +
                            "IS_RESET_MONTH, IS_RESET_YEAR, LEADING_ZEROS, NEXT_NUMBER, TOTAL_LENGTH, WH_ID) VALUES ('ASSEMBLY_ORDER', 'AS', 1, 'N', 'N', 'Y', 'N', 'N', 'N', 'Y', 0, 8, 'T1.W1');",
                ("@o", data.Owner), ("@s", data.Sku), ("@c", component), ("@p", data.Pack), ("@b", "B" + data.Run));

            var id = (string)await data.Post("AssemblyService/AddAssemblyOrder", new
            {
                adto = new { OWNER_ID = data.Owner, SKU_ID = data.Sku, ASSEMBLY_QTY = 3m, ASSEMBLY_MODE = "Standard" },
                param = new { IsSaveBomDetail = true }
            });
            Assert.Equal(10, Convert.ToInt32(await data.Scalar("SELECT ASSEMBLY_STATUS FROM assembly_order WHERE ASSEMBLY_ID = @id", ("@id", id))));
            Assert.Equal(component, await data.Scalar("SELECT SKU_ID FROM assembly_bom_detail WHERE ASSEMBLY_ID = @id", ("@id", id)));
            Assert.Equal(12m, await data.Scalar("SELECT ASSEMBLY_BOM_QTY FROM assembly_bom_detail WHERE ASSEMBLY_ID = @id", ("@id", id)));
        }

        [Fact]
        public async Task V4_a_scrap_report_of_a_produced_assembly_order_on_its_line_is_saved_new()
        {
            var data = await OutboundData.Create(host);
            var assembly = "AS" + data.Run;
            var line = "PL" + data.Run;
            await data.Exec("INSERT INTO production_line (PRODUCTION_LINE_ID) VALUES (@l);" +
                            "INSERT INTO assembly_order (ASSEMBLY_ID, OWNER_ID, SKU_ID, ASSEMBLY_STATUS, ACTUAL_PRODUCT_DATE, PRODUCTION_LINE) VALUES (@a, @o, @s, 40, CURDATE(), @l);" +
                            "INSERT IGNORE INTO next_number_gen (KEY_NAME, ALPHA_PREFIX, BUFFER_SIZE, IS_DATE_BASED, IS_GUID, IS_INCREASE_LENGTH, IS_REF_TO_TABLE, " +
                            "IS_RESET_MONTH, IS_RESET_YEAR, LEADING_ZEROS, NEXT_NUMBER, TOTAL_LENGTH, WH_ID) VALUES ('PRODUCE_SCRAP', 'PS', 1, 'N', 'N', 'Y', 'N', 'N', 'N', 'Y', 0, 8, 'T1.W1');",
                ("@l", line), ("@a", assembly), ("@o", data.Owner), ("@s", data.Sku));

            var (ok, error) = await data.Try("ProduceScrapService/SaveProduceScrap", new { PRODUCE_PROCESS_DATE = DateTime.Today, PRODUCE_LINE_ID = "X" + line, PRODUCE_ORDER_ID = assembly });
            Assert.False(ok);
            Assert.Contains("VAS_000206", (string)error["error"]);

            var id = (string)await data.Post("ProduceScrapService/SaveProduceScrap", new { PRODUCE_PROCESS_DATE = DateTime.Today, PRODUCE_LINE_ID = line, PRODUCE_ORDER_ID = assembly });
            Assert.Equal(assembly, await data.Scalar("SELECT PRODUCE_ORDER_ID FROM produce_scrap WHERE PRODUCE_SCRAP_ID = @id", ("@id", id)));
            Assert.Equal(10, Convert.ToInt32(await data.Scalar("SELECT PRODUCE_SCRAP_STATUS_SC FROM produce_scrap WHERE PRODUCE_SCRAP_ID = @id", ("@id", id))));
        }

        [Fact]
        public async Task B1_a_billing_entity_is_created_once_renamed_found_and_deleted()
        {
            var data = await OutboundData.Create(host);
            var id = "BE" + data.Run;
            Assert.Equal(id, (string)await data.Post("BillingEntityService/Create", new { BILLING_ENTITY_ID = id, BILLING_ENTITY_NAME = "first" }));

            var (ok, error) = await data.Try("BillingEntityService/Create", new { BILLING_ENTITY_ID = id, BILLING_ENTITY_NAME = "again" });
            Assert.False(ok);
            Assert.Contains("Billing_000002", (string)error["error"]);

            await data.Post("BillingEntityService/Edit", new { BILLING_ENTITY_ID = id, BILLING_ENTITY_NAME = "renamed" });
            var found = Assert.Single((JArray)await data.Post("BillingEntityService/Search", Search("BILLING_ENTITY_ID", id)));
            Assert.Equal("renamed", (string)found["BILLING_ENTITY_NAME"]);

            await data.Post("BillingEntityService/Delete", new { id });
            Assert.Empty((JArray)await data.Post("BillingEntityService/Search", Search("BILLING_ENTITY_ID", id)));
        }

        [Fact]
        public async Task B3_a_new_receivable_is_confirmed_one_step_at_a_time()
        {
            var data = await OutboundData.Create(host);
            var id = (string)await data.Post("BillingService/SaveReceivableAjust", new { adjustDTO = new { }, operation = "new" });
            Assert.Equal(10m, await data.Scalar("SELECT STATUS FROM billing_receivable WHERE RECEIVABLE_ID = @id", ("@id", id)));

            var (ok, error) = await data.Try("BillingService/UpdateReceivableStatus", new { Ids = new[] { id }, status = 30, forward = true });
            Assert.False(ok);
            Assert.Contains("BillingService_000010", (string)error["error"]);

            await data.Post("BillingService/UpdateReceivableStatus", new { Ids = new[] { id }, status = 20, forward = true });
            Assert.Equal(20m, await data.Scalar("SELECT STATUS FROM billing_receivable WHERE RECEIVABLE_ID = @id", ("@id", id)));
            Assert.Equal("admin", await data.Scalar("SELECT EXECUTE_BY FROM billing_invoice_status WHERE INVOICE_ID = @id AND STATUS = 20", ("@id", id)));
        }

        [Fact]
        public async Task B4_a_receivable_statement_needs_its_billing_object_and_is_created_new_and_edited()
        {
            var data = await OutboundData.Create(host);
            var (ok, error) = await data.Try("ReceiveStatementService/Create", new { BILLING_OBJECT_NAME = "" });
            Assert.False(ok);
            Assert.Contains("Billing_000017", (string)error["error"]);

            var id = (string)await data.Post("ReceiveStatementService/Create", new { BILLING_OBJECT_NAME = data.Owner });
            Assert.Equal(10, Convert.ToInt32(await data.Scalar("SELECT STATEMENT_STATUS FROM billing_rec_statement WHERE STATEMENT_ID = @id", ("@id", id))));

            await data.Post("ReceiveStatementService/Edit", new { STATEMENT_ID = id, BILLING_OBJECT_NAME = "renamed" });
            Assert.Equal("renamed", await data.Scalar("SELECT BILLING_OBJECT_NAME FROM billing_rec_statement WHERE STATEMENT_ID = @id", ("@id", id)));
        }
    }
}