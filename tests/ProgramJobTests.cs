using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.MasterData;

namespace SCM.WMS7.Tests
{
    /// <summary>
    /// The jobs that the program itself starts or serves beside the services (JOBS.md P1, P3, P4, P5, P6, Q1, Q2, S5, and
    /// the background and scheduled runs of A1-A4), tried on the program started as the README starts it
    /// (ProgramHostFixture): nothing is put into the process by the tests.
    /// </summary>
    [Collection("program")]
    public class ProgramJobTests
    {
        private readonly ProgramHostFixture program;

        public ProgramJobTests(ProgramHostFixture program)
        {
            this.program = program;
        }

        [Fact]
        public async Task P1_health_answers_healthy_for_the_warehouse_database_of_the_tenant()
        {
            var response = await program.Client.GetAsync("/health");
            Assert.Equal("Healthy", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task S5_a_data_isolation_set_is_created_for_a_known_module_and_refused_for_an_unknown_one()
        {
            var id = Key("DI");
            await program.Client.Post("DataInsulateServiceNew/Create", new { DI_ID = id, MODULE_NAME = "Receipt" });
            Assert.Equal("Receipt", await Scalar("SELECT MODULE_NAME FROM data_insulate WHERE DI_ID = @id", ("@id", id)));
            Assert.Equal("PC", await Scalar("SELECT EQUIPMENT_TYPE FROM data_insulate WHERE DI_ID = @id", ("@id", id)));

            var (ok, text) = await program.Client.TryPost("DataInsulateServiceNew/Create", new { DI_ID = Key("DI"), MODULE_NAME = "NoSuchModule" });
            Assert.False(ok);
            Assert.Contains("NoSuchModule", text);
        }

        [Fact]
        public async Task Q1_menus_of_the_signed_in_user_are_found_by_a_part_of_their_name_with_their_path()
        {
            var menus = (JArray)await program.Client.Post("SearchMenuService/Search", new { text = "入库" });
            var receipt = Assert.Single(menus, m => (string)m["MenuName"] == "入库单");
            Assert.Equal("/inbound/receipt", (string)receipt["MenuUrl"]);
            Assert.Equal(new[] { "入库管理", "入库单" }, receipt["MenuPath"].ToObject<string[]>());
            // A menu without an address (the module 入库管理) can't be opened and is not offered.
            Assert.DoesNotContain(menus, m => (string)m["MenuName"] == "入库管理");
            Assert.Empty((JArray)await program.Client.Post("SearchMenuService/Search", new { text = "计费" }));
        }

        [Fact]
        public async Task Q2_the_copilot_turns_a_request_into_a_jump_to_the_menu_the_model_names()
        {
            // The model's stand-in answers with the user's own message, so the message is the reply the model would give.
            var reply = new JObject { ["Module"] = new JArray("出库单"), ["Flag"] = true, ["Msg"] = "", ["Search"] = new JArray(), ["Operation"] = "Search" };
            var jump = await program.Client.Post("LargeLanguageModelProcessor/QuickSeach", new { msg = reply.ToString() });
            Assert.Equal("/outbound/order", (string)jump["Module"]["MenuUrl"]);
            Assert.Equal("Search", (string)jump["Operation"]);

            // A model that found no module sends the user to the quick search.
            reply["Flag"] = false;
            var (ok, text) = await program.Client.TryPost("LargeLanguageModelProcessor/QuickSeach", new { msg = reply.ToString() });
            Assert.False(ok);
            Assert.Contains("请前往快速检索模块处理", text);
        }
        [Fact]
        public async Task P5_the_sowing_complete_job_tags_the_kit_lines_of_an_order_that_holds_whole_sets_only()
        {
            var (owner, bom, first, second) = (Key("OW"), Key("BM"), Key("SK"), Key("SK"));
            var (whole, broken) = (Key("SO"), Key("SO"));
            await Execute("INSERT INTO bom_detail (BOM_ID, OWNER_ID, COMPONENT_SKU_ID, BOM_QTY, LINE_ID) VALUES (@b, @o, @s1, 1, 1), (@b, @o, @s2, 2, 2);" +
                          "INSERT INTO shipping_order (SHIPPING_ORDER_ID, OWNER_ID, ORDER_TYPE_SC, ORDER_STATUS_SC, WH_ID) VALUES (@w, @o, 'PT', 10, 'T1.W1'), (@x, @o, 'PT', 10, 'T1.W1');" +
                          "INSERT INTO shipping_order_detail (SHIPPING_ORDER_ID, LINE_ID, OWNER_ID, SKU_ID, ORDER_QTY, WH_ID) VALUES " +
                          "(@w, 1, @o, @s1, 3, 'T1.W1'), (@w, 2, @o, @s2, 6, 'T1.W1'), (@x, 1, @o, @s1, 3, 'T1.W1'), (@x, 2, @o, @s2, 5, 'T1.W1')",
                ("@b", bom), ("@o", owner), ("@s1", first), ("@s2", second), ("@w", whole), ("@x", broken));

            // A curl job: one call hands the job its request and runs it.
            await program.Client.Post("AutoPlayCompleteTagJob/Execute", new { OWNER_ID = owner, ORDER_TYPE_SC = "PT" });

            const string line = "SELECT CONCAT(IFNULL(BOM_SKU, '-'), '/', CAST(COMPLETE_SET_QTY AS INT)) FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @id AND LINE_ID = @l";
            Assert.Equal(bom + "/3", await Scalar(line, ("@id", whole), ("@l", 1)));
            Assert.Equal(bom + "/3", await Scalar(line, ("@id", whole), ("@l", 2)));
            // 3 and 5 of a 1 + 2 kit are no whole sets: the order is left untagged.
            Assert.Equal("-/0", await Scalar(line, ("@id", broken), ("@l", 2)));
        }
        [Fact]
        public async Task P4_the_auto_palletizing_job_palletizes_the_new_receipts_marked_for_it_and_leaves_the_others()
        {
            // The owner's PO flow palletizes new receipts (no arrival step); one of its two receipts is not marked for it.
            var goods = Jobs.InboundData.NewGoodsOfTwo();
            await Execute("UPDATE owner_rp_setting SET IS_ARRIVAL = 'N' WHERE OWNER_ID = @o; DELETE FROM owner_rp_setting_list WHERE ORPS_GUID = (SELECT ORPS_GUID FROM owner_rp_setting WHERE OWNER_ID = @o) AND EXECUTE_STEP_SC = 20",
                ("@o", goods.Owner));
            var marked = await Jobs.InboundData.CreateReceipt(program.Client, goods);
            var unmarked = await Jobs.InboundData.CreateReceipt(program.Client, goods);
            Assert.Equal("Y", await Scalar("SELECT IS_RECEIPT_PALLETIZED FROM receipt_process WHERE RECEIPT_ID = @r", ("@r", marked)));
            await Execute("UPDATE receipt_process SET IS_RECEIPT_PALLETIZED = 'N' WHERE RECEIPT_ID = @r", ("@r", unmarked));

            await program.Client.Post("AutoPalletizedService/Execute", new { ORDER_TYPE_SC = "PO", SELECT_DAYS = "1" });

            const string pallets = "SELECT CONCAT(SKU_ID, '/', CAST(SUM(PALLETIZED_QTY) AS SIGNED)) FROM receipt_detail_lpn WHERE RECEIPT_ID = @r AND SKU_ID = @s GROUP BY SKU_ID";
            Assert.Equal(goods.Sku + "/4", await Scalar(pallets, ("@r", marked), ("@s", goods.Sku)));
            Assert.Equal(goods.Sku2 + "/3", await Scalar(pallets, ("@r", marked), ("@s", goods.Sku2)));
            Assert.Equal(0L, await Scalar("SELECT COUNT(*) FROM receipt_detail_lpn WHERE RECEIPT_ID = @r", ("@r", unmarked)));
        }

        [Fact]
        public async Task P6_a_shipped_order_goes_to_the_oms_as_a_receipt_of_the_warehouse_of_its_factory_and_location_name()
        {
            // Two SKUs received as product property OK (their lot template keeps it), then ordered, allocated, picked and
            // shipped through the host for factory F1, storage location L1 (the settings' warehouse T1.W1, Suite:WarehouseLocations).
            var goods = Jobs.InboundData.NewGoodsOfTwo(palletized: false);
            await Execute("INSERT INTO lot_template_detail (LOT_TEMPLATE_ID, LOT_ATTR_FIELD, LOT_ATTR_NO, LOT_ATTR_SEQNO, LOT_ATTR_MANDATORY_KEY, LOT_ATTR_MANDATORY_IN, IS_ACTIVE, LOT_ATTR_WEB_VISIBLE) " +
                          "SELECT DISTINCT LOT_TEMPLATE_ID, 'SKU_PROPERTY', '12', '12', 'Y', 'N', 'Y', 'N' FROM sku WHERE OWNER_ID = @o", ("@o", goods.Owner));
            await Jobs.InboundData.SalesOrderFlow(program.Client, goods);
            var receipt = (string)Assert.Single((JArray)await program.Client.Post("ReceiptAppService/CreateReceiptAsPossible", new { editDTOs = new[] { new { OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO",
                RECEIPT_FROM_SC = "FromManual", ReceiptDetailList = new[] { goods.Sku, goods.Sku2 }.Select(sku => new { SKU_ID = sku, EXPECTED_QTY = 3m, UOM_ID = "EA", SKU_PROPERTY = "OK" }) } } }))["DATA_ID"];
            await program.Client.Post("ArrivalService/BatchExecute", new { datas = new[] { new { RECEIPT_ID = receipt } } });
            Assert.Equal("Y", (string)Assert.Single((JArray)await program.Client.Post("ReceiptReceivingAppService/AutoReceivingAsPossible", new { receiptId = receipt }))["IS_OK"]);
            var order = Key("SO");
            var unpicked = Key("SO");
            foreach (var id in new[] { order, unpicked })
                await program.Client.Post("ShippingOrderService/CreateOrder", new { SHIPPING_ORDER_ID = id, EXTERNAL_ORDER_ID = "E" + id, OWNER_ID = goods.Owner, ORDER_TYPE_SC = "SO", SO_UDF6 = "F1", SO_UDF7 = "L1",
                    ShippingOrderDetailList = new[] { new { SKU_ID = goods.Sku, ORDER_QTY = 2m }, new { SKU_ID = goods.Sku2, ORDER_QTY = 3m } } });
            await program.Client.Post("AllocationAppService/AutoAllocateAsPossible", new { shippingOrderId = order });
            var picks = Jobs.InboundData.Rows("SELECT PICK_ID FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @order", new { order }).Select(r => (string)r["PICK_ID"]).ToArray();
            await program.Client.Post("ShippingPickService/ConfirmPick", new { pickIds = picks });
            Assert.Equal("Y", (string)Assert.Single((JArray)await program.Client.Post("ShippingAppService/BatchShipping", new { ids = new[] { order } }))["IS_OK"]);

            await program.Client.Post("BaseInfoService/ExcuteAutoCreateOMSReceiptJob", new
            {
                wareHouse = Warehouse(), InWhIds = "", OrderTypeSc = "", OrderStatusSc = "", IS_EDI_SYNC = "", OrderIds = order + "," + unpicked, ttid = "T1"
            });

            // The OMS takes the receipt of the shipped order and refuses the one without picks: sent again on a later run.
            Assert.Equal("Y", await Scalar("SELECT SO_UDF25 FROM shipping_udf WHERE SHIPPING_ORDER_ID = @id", ("@id", order)));
            Assert.Equal("N", await Scalar("SELECT SO_UDF25 FROM shipping_udf WHERE SHIPPING_ORDER_ID = @id", ("@id", unpicked)));
        }

        [Fact]
        public async Task X1_a_transfer_receipts_received_difference_goes_to_the_oms_once_between_the_warehouses_of_its_storage_locations()
        {
            var goods = Jobs.InboundData.NewGoods();
            var receiptId = Jobs.InboundData.NewReceipt(goods, status: 40, expected: 5, received: 3);
            // A transfer receipt (TI01) into T1.W1 (location L1 of factory F1) from T1.W2 (location L2): the settings'
            // storage locations (Suite:WarehouseLocations); a received difference.
            Jobs.InboundData.Exec("UPDATE receipt SET RECEIPT_TYPE_SC = 'TI01', WH_ID = 'T1.W1' WHERE RECEIPT_ID = @r;" +
                                  "INSERT INTO receipt_udf (RECEIPT_ID, R_UDF6, R_UDF7, R_UDF9) VALUES (@r, 'F1', 'L2', 'N');" +
                                  "INSERT INTO receipt_detail_lot (RECEIPT_ID, LINE_ID, LOT_ATTR01, LOT_ATTR02) VALUES (@r, 1, 'F1', 'L1');" +
                                  "INSERT INTO receipt_detail_history (GUID, RECEIPT_ID, LINE_ID, RECEIPT_LINE_ID, OWNER_ID, SKU_ID, LOT, SKU_PROPERTY, RECEIVED_QTY, PACK_QTY, UPDATED_BY, UPDATED_DATE) " +
                                  "VALUES (CONCAT(@r, 'H'), @r, 1, 1, @o, @s, 'LOT1', 'DIFF', 2, 1, 'admin', NOW());" +
                                  "INSERT IGNORE INTO wh_config (WH_GID, WH_ID, WH_NAME) VALUES ('T1.W1', 'W1', 'Local warehouse'), ('T1.W2', 'W2', 'Other warehouse');",
                new { r = receiptId, o = goods.Owner, s = goods.Sku });
            var body = new { receiptId, param = new[] { new { RECEIPT_LINE_ID = 1, REMARK = "short" } } };

            await program.Client.Post("SCM.WMS7.Service.InboundInfoService/SubmitDiffSave", body);

            // The OMS took the difference order: the receipt is marked as submitted, and a second submission is refused.
            Assert.Equal("Y", Jobs.InboundData.Scalar("SELECT R_UDF9 FROM receipt_udf WHERE RECEIPT_ID = @receiptId", new { receiptId }));
            var (ok, text) = await program.Client.TryPost("SCM.WMS7.Service.InboundInfoService/SubmitDiffSave", body);
            Assert.False(ok);
            Assert.Contains("InboundInfoService_Check3", text);
        }

        /// <summary>The settings' warehouse T1.W1 (Suite:Warehouses), as the program reads it, with the environment's database.</summary>
        private static JObject Warehouse()
        {
            var settings = new Microsoft.Extensions.Configuration.ConfigurationBuilder().SetBasePath(System.AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json").AddEnvironmentVariables().Build();
            return new JObject(settings.GetSection("Suite:Warehouses:0").GetChildren().Select(c => new JProperty(c.Key, c.Value)));
        }
    }
}
