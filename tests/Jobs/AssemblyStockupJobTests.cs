/*
 * Runs the stock-up of assembly and disassembly orders end to end through the hosted HTTP API and
 * checks each step by querying the database directly. KitGoods builds a kit SKU with a two-line
 * BOM, plus the owner's allocation and stock-up rules. Each test then puts stock away, registers
 * number rules and status codes, and batch-creates orders. It then drives stock-up, confirm,
 * assembly or disassembly, putaway, cancel or close in that order, asserting quantities per
 * location after each call. All tests share one HostFixture through the "host" collection, and
 * every query is keyed by the goods, kit or order the test made itself.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// The stock-up of an assembly order (JOBS.md V2) and of a disassembly order (V3) over HTTP, on orders batch-created as
    /// the OMS creates them and stock the inbound jobs put away: the components, or the kits, are stocked up by the owner's
    /// allocation rule and picked from the stock-up to the order's location.
    /// </summary>
    [Collection("host")]
    public class AssemblyStockupJobTests
    {
        /// <summary>
        /// Shared host from the xUnit "host" collection; its Client carries every service call in
        /// these tests.
        /// </summary>
        private readonly HostFixture host;

        public AssemblyStockupJobTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Goods of two SKUs and a kit of one of Sku and two of Sku2 (its active BOM), allocated by a one-line rule and
        /// stocked up under a one-line stock-up rule; the SKUs put away to the goods' location by its putaway rule.
        /// </summary>
        private static (InboundData.Goods goods, string kit) KitGoods()
        {
            var goods = InboundData.NewGoodsOfTwo();
            // The kit id is the goods' SKU with its first character replaced by K, so a SKU
            // "S0042" gives kit "K0042"; Substring(1) throws on an empty SKU, so the goods must
            // carry a non-empty one.
            var kit = "K" + goods.Sku.Substring(1);
            InboundData.Exec("INSERT INTO sku (OWNER_ID, SKU_ID, SKU_NAME, PACK_ID, LOT_TEMPLATE_ID, WH_ID, IS_ACTIVE, GROSS_WEIGHT, NET_WEIGHT, SKU_UDF3, SKU_UDF9, STD_GROSS_WGT, STD_NET_WGT, TARE_WGT, TARE_WGT_UOM) "
                             + "SELECT OWNER_ID, @k, @k, PACK_ID, LOT_TEMPLATE_ID, WH_ID, 'Y', 0, 0, 0, 0, 0, 0, 0, 0 FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s;"
                             + "INSERT INTO sku_rule (OWNER_ID, SKU_ID, IS_CONSUMABLES, IS_TRACK_VENDOR, IS_QC, IS_SERIAL, IS_SHELF_LIFE, WH_ID) SELECT OWNER_ID, @k, 'N', 'N', 'N', 'N', 'N', WH_ID FROM sku_rule WHERE OWNER_ID = @o AND SKU_ID = @s;"
                             + "INSERT INTO bom (BOM_ID, OWNER_ID, SKU_ID, IS_ACTIVE) VALUES (@k, @o, @k, 'Y');"
                             + "INSERT INTO bom_detail (BOM_ID, COMPONENT_SKU_ID, COMPONENT_SKU_NAME, BOM_QTY, LINE_ID) VALUES (@k, @s, @s, 1, 1), (@k, @s2, @s2, 2, 2);"
                             + "INSERT INTO allocate_rule (ALLOCATE_RULE_ID, IS_ACTIVE) VALUES (@o, 'Y'); INSERT INTO allocate_rule_detail (ALLOCATE_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE) VALUES (@o, 1, 1, 'Y');"
                             + "UPDATE sku_rule SET ALLOCATE_RULE_ID = @o WHERE OWNER_ID = @o;"
                             + "INSERT INTO stockup_rule (STOCKUP_RULE_ID, IS_ACTIVE) VALUES (@o, 'Y'); INSERT INTO stockup_rule_detail (STOCKUP_RULE_ID, FIELD_ID, IS_STOCKUP_TRACKING) VALUES (@o, 'SKU_ID', 'Y');"
                             + "UPDATE owner SET STOCKUP_RULE_ID = @o WHERE OWNER_ID = @o;",
                new { k = kit, o = goods.Owner, s = goods.Sku, s2 = goods.Sku2 });
            // The putaway rule is set up with the kit passed in, before any stock is put away, so
            // later putaways of components and kits go to the goods' location.
            InboundData.PutawayRule(goods, kit);
            return (goods, kit);
        }

        /// <summary>
        /// Saves owner work setting SYS-10248 with the given value; the tests pass "Assembly" or
        /// "Disassembly". The first test shows that an assembly stock-up is refused, with this
        /// setting's id in the error, until the setting has been saved.
        /// </summary>
        private Task<JToken> StockupSetting(InboundData.Goods goods, string value) =>
            InboundData.Post(host.Client, "OwnerService/SaveOwnerWorkSetting", new { OWNER_ID = goods.Owner, SETTING_ID = "SYS-10248", VALUE = value });

        [Fact]
        public async Task V2_a_batch_created_assembly_orders_two_components_are_stocked_up_by_the_owners_allocation_rule_and_picked_from_the_stock_up()
        {
            var (goods, kit) = KitGoods();
            // 5 of Sku and 8 of Sku2 on the goods' location cover the first order's 3 and 6 and
            // leave 2 of each behind.
            await InboundData.PutAwayStock(host.Client, goods, (goods.Sku, 5m), (goods.Sku2, 8m));
            // The order ids and the pick detail ids are numbered by these two rules, so they are
            // registered before the batch create and the confirm.
            InboundData.NumberRule("ASSEMBLY_ORDER", "AS");
            InboundData.NumberRule("ASSEMBLY_PICK_DETAIL", "AP");
            // The AssemblyStatus codes the order passes through, among them 50, 70 and 90 asserted
            // below.
            await InboundData.SysCodes(host.Client, "AssemblyStatus", 10, 30, 50, 70, 90, 150, 160);
            // One OMS order id shared by both orders in the batch; their OMS line ids 1 and 2 tell
            // them apart.
            var oms = InboundData.Key("OMS");
            var line = "PL" + goods.Owner;
            // The production line produces at the goods' location and completes to the dock. The
            // test takes an empty answer array as a save without errors.
            Assert.Empty((JArray)await InboundData.Post(host.Client, "BaseInfoService/SaveProductLine", new
            {
                objectList = new[] { new JObject { ["$type"] = "ProductionLineEditDTO", ["PRODUCTION_LINE_ID"] = line, ["PRODUCTION_LOC"] = goods.Loc, ["COMPLETE_LOC"] = goods.Dock, ["PERWEEK_WORK_DAYS"] = 5 } }
            }));
            // Two orders of 3 and 1 kits in one batch. IsSaveBomDetail makes each order copy the
            // kit's BOM scaled by its own quantity. The ids come back in input order, so ids[0] is
            // the order of 3, which the assertion below relies on.
            var ids = ((JArray)await InboundData.Post(host.Client, "AssemblyService/BatchCreateAssemblyOrder", new
            {
                assemblyOrderList = new[] { 3m, 1m }.Select((qty, i) => new { OWNER_ID = goods.Owner, SKU_ID = kit, ASSEMBLY_QTY = qty, ASSEMBLY_MODE = "Standard", ASSEMBLY_LOC = goods.Dock, OMS_ORDER_ID = oms, OMS_LINE_ID = i + 1, PRODUCTION_LINE = line, ACTUAL_PRODUCT_DATE = DateTime.Today }),
                param = new { IsSaveBomDetail = true }
            })).Select(t => (string)t).ToArray();
            var id = ids[0];
            // Each BOM quantity is multiplied by the order's: 3 kits × (1 Sku, 2 Sku2) gives 3 and
            // 6, and 1 kit × (1, 2) gives 1 and 2, ordered by order id and then by BOM line.
            Assert.Equal(new[] { (ids[0], goods.Sku, 3m), (ids[0], goods.Sku2, 6m), (ids[1], goods.Sku, 1m), (ids[1], goods.Sku2, 2m) },
                InboundData.Rows("SELECT ASSEMBLY_ID, SKU_ID, ASSEMBLY_BOM_QTY FROM assembly_bom_detail WHERE ASSEMBLY_ID IN (@a, @b) ORDER BY ASSEMBLY_ID, LINE_ID", new { a = ids[0], b = ids[1] })
                    .Select(r => ((string)r["ASSEMBLY_ID"], (string)r["SKU_ID"], StockData.Dec(r["ASSEMBLY_BOM_QTY"]))));

            // Sku is the main component, whose lot the kits take.
            await InboundData.Post(host.Client, "AssemblyService/UpdateBomDetailIsMainAssembly", new { assemblyId = id, lineIds = new[] { 1m } });
            // Without the owner's assembly stock-up the order is refused; switched on, 3 of Sku and 6 of Sku2 are stocked up.
            Assert.All((JArray)await InboundData.Post(host.Client, "AssemblyAppService/AutoStockupAsPossible", new { assemblyId = id }), r => Assert.Contains("SYS-10248", (string)r["ERROR_MSG"]));
            await StockupSetting(goods, "Assembly");
            // Assert.All also passes on an empty answer, so the quantity checks that follow are
            // what prove the stock-up happened.
            Assert.All((JArray)await InboundData.Post(host.Client, "AssemblyAppService/AutoStockupAsPossible", new { assemblyId = id }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            // Summed per SKU, location and type, this check holds however many rows the stock-up
            // writes. Both SKUs come from the goods' location, the only place holding their stock.
            Assert.Equal(new[] { (goods.Sku, 3m, goods.Loc, "Assembly"), (goods.Sku2, 6m, goods.Loc, "Assembly") },
                InboundData.Rows("SELECT SKU_ID, SUM(STOCKUP_QTY) Q, LOC, PRODUCTION_TYPE FROM production_stockup_detail WHERE PRODUCTION_ORDER_ID = @id GROUP BY SKU_ID, LOC, PRODUCTION_TYPE ORDER BY SKU_ID", new { id })
                    .Select(r => ((string)r["SKU_ID"], StockData.Dec(r["Q"]), (string)r["LOC"], (string)r["PRODUCTION_TYPE"])));
            // The order's BOM lines record the same stock-up quantities, in line order: Sku first,
            // then Sku2.
            Assert.Equal(new[] { 3m, 6m }, InboundData.Rows("SELECT STOCKUP_QTY FROM assembly_bom_detail WHERE ASSEMBLY_ID = @id ORDER BY LINE_ID", new { id }).Select(r => StockData.Dec(r["STOCKUP_QTY"])));

            // Confirming the stock-up allocates and picks it from the goods' location to the order's dock.
            Assert.All((JArray)await InboundData.Post(host.Client, "AssemblyAppService/AutoStockupConfirmAsPossible", new { assemblyId = id }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            // Picked quantities are summed per SKU over all pick detail rows of the order.
            Assert.Equal(new[] { (goods.Sku, 3m), (goods.Sku2, 6m) }, InboundData.Rows("SELECT SKU_ID, SUM(PICKED_QTY) Q FROM assembly_pick_detail WHERE ASSEMBLY_ID = @id GROUP BY SKU_ID ORDER BY SKU_ID", new { id })
                .Select(r => ((string)r["SKU_ID"], StockData.Dec(r["Q"]))));
            // Once everything is picked, the order stands at assembly status 50 and stock-up
            // status 30.
            Assert.Equal(("50", "30"), (Convert.ToString(InboundData.Scalar("SELECT ASSEMBLY_STATUS FROM assembly_order WHERE ASSEMBLY_ID = @id", new { id })),
                Convert.ToString(InboundData.Scalar("SELECT STOCKUP_STATUS_SC FROM assembly_order WHERE ASSEMBLY_ID = @id", new { id }))));
            // The stock has moved rather than been added: 5 − 3 = 2 and 8 − 6 = 2 stay on the
            // location, while 3 and 6 sit on the dock.
            Assert.Equal((2m, 2m, 3m, 6m), (StockData.OnLoc(goods.Sku, goods.Loc), StockData.OnLoc(goods.Sku2, goods.Loc), StockData.OnLoc(goods.Sku, goods.Dock), StockData.OnLoc(goods.Sku2, goods.Dock)));

            // The RF form assembles the three kits from the components picked from the stock-up.
            await InboundData.Post(host.Client, "BaseInfoService/ExeAssemblyOrder", new { assemblyId = id, receiveds = new[] { new { ASSEMBLY_QTY = 3m, LOC = goods.Dock, LPN_ID = "RF" + kit } } });
            // Assembling all 3 kits moves the order to 70.
            Assert.Equal("70", Convert.ToString(InboundData.Scalar("SELECT ASSEMBLY_STATUS FROM assembly_order WHERE ASSEMBLY_ID = @id", new { id })));
            // Assembly consumes every component picked to the dock and leaves the 3 kits there
            // under the RF LPN.
            Assert.Equal((0m, 0m, 3m), (StockData.OnLoc(goods.Sku, goods.Dock), StockData.OnLoc(goods.Sku2, goods.Dock), StockData.OnLoc(kit, goods.Dock)));

            // The day's scrap report of the order on its production line is saved and verified.
            InboundData.NumberRule("PRODUCE_SCRAP", "PS");
            // The report is numbered by the PRODUCE_SCRAP rule registered just above. It ties
            // today's date, the production line and the order together, and saving it answers its
            // id.
            var scrap = (string)await InboundData.Post(host.Client, "ProduceScrapService/SaveProduceScrap", new { PRODUCE_PROCESS_DATE = DateTime.Today, PRODUCE_LINE_ID = line, PRODUCE_ORDER_ID = id });
            // Verify answers one row per id, and that row's IS_OK has to be Y.
            Assert.Equal("Y", (string)Assert.Single((JArray)await InboundData.Post(host.Client, "ProduceScrapService/Verify", new { ids = new[] { scrap } }))["IS_OK"]);
            // A verified scrap report is at status 20.
            Assert.Equal(20, Convert.ToInt32(InboundData.Scalar("SELECT PRODUCE_SCRAP_STATUS_SC FROM produce_scrap WHERE PRODUCE_SCRAP_ID = @scrap", new { scrap })));
        }

        /// <summary>
        /// A batch-created assembly order of 3 kits (Sku the main component) whose 3 of Sku and 6 of Sku2 are stocked up and
        /// picked from the stock-up to the order's dock, as in the test above.
        /// </summary>
        private async Task<(InboundData.Goods goods, string kit, string id)> PickedAssemblyOrder()
        {
            var (goods, kit) = KitGoods();
            await InboundData.PutAwayStock(host.Client, goods, (goods.Sku, 5m), (goods.Sku2, 8m));
            InboundData.NumberRule("ASSEMBLY_ORDER", "AS");
            InboundData.NumberRule("ASSEMBLY_PICK_DETAIL", "AP");
            await InboundData.SysCodes(host.Client, "AssemblyStatus", 10, 30, 50, 70, 90, 150, 160);
            // Unlike the first test, the stock-up setting is saved before the order exists, so the
            // stock-up is never refused here.
            await StockupSetting(goods, "Assembly");
            // A single order of 3 kits; Assert.Single also checks that the batch answers exactly
            // one id.
            var id = (string)Assert.Single((JArray)await InboundData.Post(host.Client, "AssemblyService/BatchCreateAssemblyOrder", new
            {
                assemblyOrderList = new[] { new { OWNER_ID = goods.Owner, SKU_ID = kit, ASSEMBLY_QTY = 3m, ASSEMBLY_MODE = "Standard", ASSEMBLY_LOC = goods.Dock, OMS_ORDER_ID = InboundData.Key("OMS"), OMS_LINE_ID = 1 } },
                param = new { IsSaveBomDetail = true }
            }));
            await InboundData.Post(host.Client, "AssemblyService/UpdateBomDetailIsMainAssembly", new { assemblyId = id, lineIds = new[] { 1m } });
            // Stock-up runs first, then confirm, because confirm allocates and picks what the
            // stock-up recorded. Together they leave 3 Sku and 6 Sku2 on the dock, and the step
            // name in the message shows which call failed.
            foreach (var step in new[] { "AssemblyAppService/AutoStockupAsPossible", "AssemblyAppService/AutoStockupConfirmAsPossible" })
                Assert.All((JArray)await InboundData.Post(host.Client, step, new { assemblyId = id }), r => Assert.True((string)r["IS_OK"] == "Y", step + ": " + (string)r["ERROR_MSG"]));
            return (goods, kit, id);
        }

        [Fact]
        public async Task V2_the_putaway_confirm_of_an_assembled_line_with_one_kit_put_away_by_hand_puts_away_the_other_two()
        {
            var (goods, kit, id) = await PickedAssemblyOrder();
            // All 3 kits are assembled onto the dock, which gives the order a line to put away.
            await InboundData.Post(host.Client, "BaseInfoService/ExeAssemblyOrder", new { assemblyId = id, receiveds = new[] { new { ASSEMBLY_QTY = 3m, LOC = goods.Dock, LPN_ID = "RF" + kit } } });

            // 1 of the 3 kits is put away by hand; the confirm of the order's line to the goods' location puts away the other 2.
            Assert.Equal("", (string)await InboundData.Post(host.Client, "AssemblyService/AssemblyManualPutaway", new { ASSEMBLY_ID = id, LINE_ID = 1m, PUTAWAY_QTY = 1m, TO_LOC = goods.Loc }));
            // Confirming the order's putaway to the goods' location moves what is left, 3 − 1 = 2
            // kits.
            var confirmed = await InboundData.Post(host.Client, "AssemblyService/AssemblyPutawayToConfirm", new { putawayDto = new { ASSEMBLY_ID = id, TO_LOC = goods.Loc } });
            Assert.True((string)confirmed["EXEC_RESULT"] == "Y", (string)confirmed["ERROR_MSG"]);
            // Ordered by status, there are two putaway rows: the hand putaway of 1 at 20 and the
            // confirmed remainder of 2 at 30.
            Assert.Equal(new[] { (1m, "20"), (2m, "30") }, InboundData.Rows("SELECT PUTAWAY_QTY, PT_STATUS_SC FROM assembly_putaway_detail WHERE ASSEMBLY_ID = @id ORDER BY PT_STATUS_SC", new { id })
                .Select(r => (StockData.Dec(r["PUTAWAY_QTY"]), (string)r["PT_STATUS_SC"])));
            // The order reaches 90 with all 3 kits on the goods' location and none left on the
            // dock.
            Assert.Equal(("90", 3m, 0m), (Convert.ToString(InboundData.Scalar("SELECT ASSEMBLY_STATUS FROM assembly_order WHERE ASSEMBLY_ID = @id", new { id })), StockData.OnLoc(kit, goods.Loc), StockData.OnLoc(kit, goods.Dock)));
        }

        [Fact]
        public async Task V2_cancelling_an_assembly_orders_picks_records_the_moves_back_of_the_picked_quantities()
        {
            var (goods, kit, id) = await PickedAssemblyOrder();
            // Every pick detail of the order is gathered so that all of them are cancelled in one
            // call.
            var picks = InboundData.Rows("SELECT ASSEMBLY_PICK_ID FROM assembly_pick_detail WHERE ASSEMBLY_ID = @id", new { id }).Select(p => (string)p["ASSEMBLY_PICK_ID"]).ToArray();
            Assert.All((JArray)await InboundData.Post(host.Client, "AssemblyService/CancelAssemblyPick", new { assemblyPickId = picks }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));

            // Each cancelled pick moves its quantity from the dock back to the goods' location: 3 of Sku and 6 of Sku2.
            Assert.Equal(new[] { (goods.Sku, "MoveAdd", 3m), (goods.Sku, "MoveSub", -3m), (goods.Sku2, "MoveAdd", 6m), (goods.Sku2, "MoveSub", -6m) },
                InboundData.Rows("SELECT SKU_ID, SOURCE_TRANS_TYPE, SUM(TRANS_QTY) Q FROM inv_trans WHERE ORDER_ID = @id AND FROM_TABLE = 'ASSEMBLY_PICK_DETAIL' AND LOT_PACK_ID = 'STD' GROUP BY SKU_ID, SOURCE_TRANS_TYPE ORDER BY SKU_ID, SOURCE_TRANS_TYPE", new { id })
                    .Select(r => ((string)r["SKU_ID"], (string)r["SOURCE_TRANS_TYPE"], StockData.Dec(r["Q"]))));
            // Stock is back where it started: 5 and 8 on the location and nothing on the dock.
            Assert.Equal((5m, 8m, 0m, 0m), (StockData.OnLoc(goods.Sku, goods.Loc), StockData.OnLoc(goods.Sku2, goods.Loc), StockData.OnLoc(goods.Sku, goods.Dock), StockData.OnLoc(goods.Sku2, goods.Dock)));
        }

        [Fact]
        public async Task V3_a_batch_created_disassembly_orders_kits_are_stocked_up_picked_disassembled_put_away_and_closed()
        {
            // 3 kits received and put away on the goods' location; the owner's disassembly stock-up switched on.
            var (goods, kit) = KitGoods();
            // Only kits are put away, 3 of them; the order takes 2, leaving 1 on the location
            // after picking.
            await InboundData.PutAwayStock(host.Client, goods, (kit, 3m));
            await StockupSetting(goods, "Disassembly");
            // The disassembly number rules and the DisassemblyStatus codes, counterparts of the
            // assembly ones, are registered before the order is created.
            InboundData.NumberRule("DISASSEMBLY_ORDER", "DS");
            InboundData.NumberRule("DISASSEMBLY_PICK_DETAIL", "DP");
            await InboundData.SysCodes(host.Client, "DisassemblyStatus", 10, 30, 50, 70, 90, 150, 160);
            // One order of 2 kits at the dock. Its disassembly_detail lines are read back further
            // down so each one can be put away.
            var id = (string)Assert.Single((JArray)await InboundData.Post(host.Client, "DisassemblyService/BatchCreateDisassemblyOrder", new
            {
                disassemblyOrderList = new[] { new { OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = kit, DISASSEMBLY_QTY = 2m, DISASSEMBLY_MODE = "Standard", DISASSEMBLY_LOC = goods.Dock, OMS_ORDER_ID = InboundData.Key("OMS"), OMS_LINE_ID = 1m } },
                param = new { IsSaveBomDetail = true }
            }));
            // Reads the order's status afresh on every call, so each assertion sees the state left
            // by the step before it.
            string Status() => Convert.ToString(InboundData.Scalar("SELECT DISASSEMBLY_STATUS FROM disassembly_order WHERE DISASSEMBLY_ID = @id", new { id }));

            // 2 kits are stocked up from the goods' location, then allocated and picked from it to the order's dock.
            await InboundData.Post(host.Client, "DisassemblyAppService/AutoStockupAsPossible", new { disassemblyId = id });
            Assert.All((JArray)await InboundData.Post(host.Client, "DisassemblyAppService/AutoStockupConfirmAsPossible", new { disassemblyId = id }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            // Summed per SKU and location, the stock-up comes to a single row: 2 kits stocked up
            // and 2 picked, all from the goods' location.
            Assert.Equal((kit, 2m, 2m, goods.Loc), InboundData.Rows("SELECT SKU_ID, SUM(STOCKUP_QTY) S, SUM(PICKED_QTY) P, LOC FROM production_stockup_detail WHERE PRODUCTION_ORDER_ID = @id GROUP BY SKU_ID, LOC", new { id })
                .Select(r => ((string)r["SKU_ID"], StockData.Dec(r["S"]), StockData.Dec(r["P"]), (string)r["LOC"])).Single());
            // Status 50, with 3 − 2 = 1 kit left on the location and 2 on the dock.
            Assert.Equal(("50", 1m, 2m), (Status(), StockData.OnLoc(kit, goods.Loc), StockData.OnLoc(kit, goods.Dock)));

            // The kits are taken apart into their two components on the dock, which are put away to the goods' location.
            Assert.All((JArray)await InboundData.Post(host.Client, "DisassemblyService/ExeDisassemblyOrder", new { disassemblyIds = new[] { id } }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            // 2 kits × (1 Sku, 2 Sku2) gives 2 Sku and 4 Sku2 on the dock with no kit left, and
            // the status moves to 70.
            Assert.Equal(("70", 0m, 2m, 4m), (Status(), StockData.OnLoc(kit, goods.Dock), StockData.OnLoc(goods.Sku, goods.Dock), StockData.OnLoc(goods.Sku2, goods.Dock)));
            // Each detail line is put away by hand in full to the goods' location; an empty answer
            // means the line was accepted.
            foreach (var part in InboundData.Rows("SELECT LINE_ID, DISASSEMBLY_QTY FROM disassembly_detail WHERE DISASSEMBLY_ID = @id", new { id }))
                Assert.Equal("", (string)await InboundData.Post(host.Client, "DisassemblyService/DisassemblyManualPutaway", new { DISASSEMBLY_ID = id, LINE_ID = StockData.Dec(part["LINE_ID"]), PUTAWAY_QTY = StockData.Dec(part["DISASSEMBLY_QTY"]), TO_LOC = goods.Loc }));
            // The hand putaways leave putaway rows, and their pick ids are what the final putaway
            // call takes.
            var putaways = InboundData.Rows("SELECT DISASSEMBLY_PICK_ID FROM disassembly_putaway_detail WHERE DISASSEMBLY_ID = @id", new { id }).Select(p => (string)p["DISASSEMBLY_PICK_ID"]).ToArray();
            Assert.Equal("", (string)await InboundData.Post(host.Client, "DisassemblyService/DisassemblyPutaway", new { putPickId = putaways }));
            // The close call's answer is not checked; the status asserted below shows the result.
            await InboundData.Post(host.Client, "DisassemblyService/DisassemblyOrderClose", new { disassemblyIds = new[] { id } });
            // The order is closed at 150, with 2 Sku and 4 Sku2 on the location and no Sku2 left
            // on the dock.
            Assert.Equal(("150", 2m, 4m, 0m), (Status(), StockData.OnLoc(goods.Sku, goods.Loc), StockData.OnLoc(goods.Sku2, goods.Loc), StockData.OnLoc(goods.Sku2, goods.Dock)));
        }
    }
}
