using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// VAS jobs (JOBS.md V1-V4) over HTTP, on the shared setup of OutboundData.
    /// </summary>
    [Collection("host")]
    public class VasJobTests
    {
        private readonly HostFixture host;

        public VasJobTests(HostFixture host)
        {
            this.host = host;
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
    }
}
