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
        public async Task V1_a_vas_order_takes_the_active_classes_of_the_configuration_service_and_refuses_two_of_one_group()
        {
            var data = await OutboundData.Create(host);
            InboundData.NumberRule("VAS_ORDER", "VO");
            // The classes come from the configuration service's stand-in (host settings Suite:VasClasses): WASH is inactive.
            var id = (string)await data.Post("VasOrderService/CreateVasOrder", new { OWNER_ID = data.Owner, VAS_CLASS_TYPE = "PACK,LABEL,WASH" });
            Assert.Equal(data.Owner, await data.Scalar("SELECT OWNER_ID FROM vas_order WHERE VAS_ORDER_ID = @id", ("@id", id)));
            Assert.Equal(2L, Convert.ToInt64(await data.Scalar("SELECT COUNT(*) FROM vas_class_type WHERE VAS_ORDER_ID = @id", ("@id", id))));
            Assert.Equal("Label", await data.Scalar("SELECT VAS_WORK_NAME FROM vas_class_type WHERE VAS_ORDER_ID = @id AND GROUP_ID = 'G1'", ("@id", id)));

            var (ok, error) = await data.Try("VasOrderService/CreateVasOrder", new { OWNER_ID = data.Owner, VAS_CLASS_TYPE = "LABEL,RELABEL" });
            Assert.False(ok);
            Assert.Contains("VAS_000246", (string)error["error"]);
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
        public async Task V3_a_disassembly_order_is_created_once_per_oms_line_and_a_batch_with_a_bad_line_saves_nothing()
        {
            var data = await OutboundData.Create(host);
            await data.Exec("INSERT IGNORE INTO next_number_gen (KEY_NAME, ALPHA_PREFIX, BUFFER_SIZE, IS_DATE_BASED, IS_GUID, IS_INCREASE_LENGTH, IS_REF_TO_TABLE, " +
                            "IS_RESET_MONTH, IS_RESET_YEAR, LEADING_ZEROS, NEXT_NUMBER, TOTAL_LENGTH, WH_ID) VALUES ('DISASSEMBLY_ORDER', 'DS', 1, 'N', 'N', 'Y', 'N', 'N', 'N', 'Y', 0, 8, 'T1.W1')");
            var oms = "OM" + data.Run;
            object Line(string line, string sku) => new { OWNER_ID = data.Owner, SKU_ID = sku, DISASSEMBLY_QTY = 3m, DISASSEMBLY_MODE = "Standard", OMS_ORDER_ID = oms, OMS_LINE_ID = line };

            var id = (string)Assert.Single((JArray)await data.Post("DisassemblyService/BatchCreateDisassemblyOrder", new { disassemblyOrderList = new[] { Line("1", data.Sku) }, param = new { } }));
            Assert.Equal(10, Convert.ToInt32(await data.Scalar("SELECT DISASSEMBLY_STATUS FROM disassembly_order WHERE DISASSEMBLY_ID = @id", ("@id", id))));
            Assert.Equal(data.Sku, await data.Scalar("SELECT SKU_NAME FROM disassembly_order WHERE DISASSEMBLY_ID = @id", ("@id", id)));

            // The same OMS line again gives the order it already has; a batch with an unknown SKU is refused whole.
            Assert.Equal(id, (string)Assert.Single((JArray)await data.Post("DisassemblyService/BatchCreateDisassemblyOrder", new { disassemblyOrderList = new[] { Line("1", data.Sku) }, param = new { } })));
            var (ok, error) = await data.Try("DisassemblyService/BatchCreateDisassemblyOrder", new { disassemblyOrderList = new[] { Line("2", data.Sku), Line("3", "X" + data.Sku) }, param = new { } });
            Assert.False(ok);
            Assert.Contains("VAS_000180", (string)error["error"]);
            Assert.Equal(1L, Convert.ToInt64(await data.Scalar("SELECT COUNT(*) FROM disassembly_order WHERE OMS_ORDER_ID = @oms", ("@oms", oms))));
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
        public async Task B2_vas_charge_lines_are_numbered_after_the_existing_ones_and_refused_once_the_charge_left_new()
        {
            var data = await OutboundData.Create(host);
            var charge = "VC" + data.Run;
            await data.Exec("INSERT INTO vas_charge (VAS_CHARGE_ID, VAS_CHARGE_STATUS, CHARGE_OBJECT_ID) VALUES (@c, 10, @o);" +
                            "INSERT INTO vas_charge_detail (VAS_CHARGE_ID, LINE_ID, CHARGE_TYPE_SC, TOTAL_AMOUNT) VALUES (@c, 1, 'Pack', 6)", ("@c", charge), ("@o", data.Owner));
            object Lines(string type) => new { operation = "", importsetting = (object)null, vasChargeDetailList = new[] { new { VAS_CHARGE_ID = charge, CHARGE_TYPE_SC = type, UNIT_PRICE = 2m, CHARGE_QTY = 3m, TOTAL_AMOUNT = 6m } } };

            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("BillingService/SaveVasChargeInfo", Lines("Label")))["IS_OK"]);
            Assert.Equal("Label", await data.Scalar("SELECT CHARGE_TYPE_SC FROM vas_charge_detail WHERE VAS_CHARGE_ID = @c AND LINE_ID = 2", ("@c", charge)));

            await data.Exec("UPDATE vas_charge SET VAS_CHARGE_STATUS = 20 WHERE VAS_CHARGE_ID = @c", ("@c", charge));
            var refused = Assert.Single((JArray)await data.Post("BillingService/SaveVasChargeInfo", Lines("Sort")));
            Assert.Equal("N", (string)refused["IS_OK"]);
            Assert.Contains("BillingService_000041", (string)refused["ERROR_MSG"]);
            Assert.Equal(2L, Convert.ToInt64(await data.Scalar("SELECT COUNT(*) FROM vas_charge_detail WHERE VAS_CHARGE_ID = @c", ("@c", charge))));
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