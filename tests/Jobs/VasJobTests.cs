/*
 * Runs the value-added service jobs end to end through the host's HTTP API and checks their
 * effects in the database. The jobs covered are VAS orders, assembly and disassembly orders, scrap
 * reports, and manufacture requirements and plans. Each test builds its own goods through
 * InboundData, or OutboundData for the scrap report, and seeds rows straight into tables. It then
 * registers number rules and status codes and posts to service endpoints in the order each
 * workflow needs. Assertions read order rows by SQL and stock per location through StockData, so
 * quantities are checked both on the order and on the floor. PickedKitOrder shares the disassembly
 * setup up to the picked state, and two helpers read an order's status column.
 */
using System;
using System.Linq;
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
        /// <summary>
        /// The collection fixture. Its Client carries every HTTP call here, and the scrap test
        /// hands the whole fixture to OutboundData.Create.
        /// </summary>
        private readonly HostFixture host;

        /// <summary>
        /// xUnit injects the fixture of the "host" collection, so every test in this class talks to
        /// the same running host.
        /// </summary>
        public VasJobTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Status is read through VasStatus after each step: 30 after allocation, 70 once both SKUs
        /// are finished, 90 once the putaways are confirmed. Stock starts at 5 and 5 on goods.Loc.
        /// It moves to 2 and 1 there, with 3 and 4 on the dock, at the pick, and returns to 5 and 5
        /// with the dock empty at the end.
        /// </summary>
        [Fact]
        public async Task V1_a_vas_order_of_two_skus_is_allocated_picked_finished_and_put_away()
        {
            // Goods of two SKUs (5 of each on the goods' location) whose lot template holds the Pack service's group (G2),
            // allocated by a one-line rule; the order's steps come from the VAS status codes: new, allocated, picked,
            // processed, put away, closed.
            var goods = InboundData.NewGoodsOfTwo();
            // The lot template row writes 'G2' into LOT_ATTR02 for the first SKU's template. The
            // allocate rule is keyed by the owner id and has one active line, and it is hung on
            // every sku_rule row of the owner, so both SKUs allocate under it.
            InboundData.Exec("INSERT INTO lot_template_detail (LOT_TEMPLATE_ID, LOT_ATTR_FIELD, LOT_ATTR_NO, LOT_ATTR_SEQNO, IS_ACTIVE, LOT_ATTR_WEB_VISIBLE, LOT_ATTR_TYPE, LOT_ATTR_VALUE) "
                             + "SELECT LOT_TEMPLATE_ID, 'LOT_ATTR02', '02', 2, 'Y', 'Y', '40', 'G2' FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s;"
                             + "INSERT INTO allocate_rule (ALLOCATE_RULE_ID, IS_ACTIVE) VALUES (@o, 'Y'); INSERT INTO allocate_rule_detail (ALLOCATE_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE) VALUES (@o, 1, 1, 'Y');"
                             + "UPDATE sku_rule SET ALLOCATE_RULE_ID = @o WHERE OWNER_ID = @o", new { o = goods.Owner, s = goods.Sku });
            // The putaway rule must be set before PutAwayStock. The 5 of each SKU put away here
            // are the baseline for every later OnLoc check on goods.Loc.
            InboundData.PutawayRule(goods);
            await InboundData.PutAwayStock(host.Client, goods, (goods.Sku, 5m), (goods.Sku2, 5m));
            // Registers the VAS_ORDER number rule before CreateVasOrder, which returns the new
            // order id used as @id in every later query.
            InboundData.NumberRule("VAS_ORDER", "VO");
            // Registers six status codes. The final check on vas_status expects only 10 to 90 to
            // carry an end date, because this test never closes the order.
            await InboundData.SysCodes(host.Client, "VasStatus", 10, 30, 50, 70, 90, 150);

            // 3 of Sku and 4 of Sku2, worked on the goods' dock and put away to its location.
            var id = (string)await InboundData.Post(host.Client, "VasOrderService/CreateVasOrder",
                new { OWNER_ID = goods.Owner, VAS_CLASS_TYPE = "PACK", ORDER_FROM_SC = "Manual", VAS_LOC = goods.Dock, VAS_PUTAWAY_LOC = goods.Loc });
            // The two detail lines ask for 3 and 4, so 7 is the total expected later as allocated
            // quantity and as TOTAL_VASED_QTY.
            foreach (var (sku, qty) in new[] { (goods.Sku, 3m), (goods.Sku2, 4m) })
                await InboundData.Post(host.Client, "VasOrderService/SaveVasOrderDetail", new { VAS_ORDER_ID = id, OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = sku, VAS_QTY = qty });
            // Saving the details is expected to leave a vas_class_type row for group G2 named
            // Pack. The group is the one seeded into the lot template above.
            Assert.Equal("Pack", InboundData.Scalar("SELECT VAS_WORK_NAME FROM vas_class_type WHERE VAS_ORDER_ID = @id AND GROUP_ID = 'G2'", new { id }));

            // Each result row must report IS_OK "Y", and its ERROR_MSG becomes the failure text.
            // An empty result passes Assert.All, so the next assertion on status and allocated
            // quantity is what proves allocation happened.
            Assert.All((JArray)await InboundData.Post(host.Client, "VasOrderService/AutoAllocate", new { vasOrderId = id }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            // The status and the summed allocated quantity are compared as one tuple: "30" and 3 +
            // 4 = 7.
            Assert.Equal(("30", 7m), (VasStatus(id), StockData.Dec(InboundData.Scalar("SELECT SUM(VAS_ALLOCATED_QTY) FROM vas_order_detail WHERE VAS_ORDER_ID = @id", new { id }))));
            // The guid of every pick row of the order is collected so a single Pick call confirms
            // all of them.
            var picks = InboundData.Rows("SELECT VAS_PICK_GUID FROM vas_pick_detail WHERE VAS_ORDER_ID = @id", new { id }).Select(p => (string)p["VAS_PICK_GUID"]).ToArray();
            await InboundData.Post(host.Client, "VasAppService/Pick", new { id, pickIds = picks });
            // After the pick: 5 − 3 = 2 of Sku and 5 − 4 = 1 of Sku2 stay on goods.Loc, while 3
            // and 4 are now on the dock.
            Assert.Equal((2m, 1m, 3m, 4m), (StockData.OnLoc(goods.Sku, goods.Loc), StockData.OnLoc(goods.Sku2, goods.Loc), StockData.OnLoc(goods.Sku, goods.Dock), StockData.OnLoc(goods.Sku2, goods.Dock)));

            // The finished goods are received on a pallet at the dock; more than was picked is refused.
            object Received(string sku, decimal qty) => new { vasOrderId = id, received = new { SKU_ID = sku, VASED_QTY = qty, LOC = goods.Dock, LPN_ID = "FIN" + goods.Sku } };
            // Finishing 4 of Sku when only 3 were picked is refused with VAS_000361. TryPost
            // returns false and the error text instead of throwing. The refused call comes first
            // so the later totals show it stored nothing.
            var (ok, error) = await InboundData.TryPost(host.Client, "BaseInfoService/FinishVasOrder", Received(goods.Sku, 4m));
            Assert.False(ok);
            Assert.Contains("VAS_000361", error);
            // Both SKUs are finished onto one pallet, because Received always names the LPN "FIN"
            // + goods.Sku, even for Sku2.
            await InboundData.Post(host.Client, "BaseInfoService/FinishVasOrder", Received(goods.Sku, 3m));
            await InboundData.Post(host.Client, "BaseInfoService/FinishVasOrder", Received(goods.Sku2, 4m));
            // TOTAL_VASED_QTY is 3 + 4 = 7 after the two accepted finishes, and the status moves
            // to "70".
            Assert.Equal(("70", 7m), (VasStatus(id), StockData.Dec(InboundData.Scalar("SELECT TOTAL_VASED_QTY FROM vas_order WHERE VAS_ORDER_ID = @id", new { id }))));
            var finished = InboundData.Rows("SELECT VAS_FINISH_GUID, LINE_ID, SKU_ID, VASED_QTY, TO_LPN_ID FROM vas_finish_detail WHERE VAS_ORDER_ID = @id ORDER BY SKU_ID", new { id });
            Assert.Equal(new[] { (1, goods.Sku, 3m, "FIN" + goods.Sku), (2, goods.Sku2, 4m, "FIN" + goods.Sku) }, finished.GroupBy(f => (Convert.ToInt32(f["LINE_ID"]), (string)f["SKU_ID"], (string)f["TO_LPN_ID"])).Select(g => (g.Key.Item1, g.Key.Item2, g.Sum(f => StockData.Dec(f["VASED_QTY"])), g.Key.Item3)));

            // Each finished line is put away to the goods' location, then the putaways are confirmed.
            foreach (var f in finished)
                Assert.Equal("", (string)await InboundData.Post(host.Client, "VasOrderService/VasManualPutaway", new { VAS_ORDER_ID = id, VAS_FINISH_GUID = (string)f["VAS_FINISH_GUID"], PUTAWAY_QTY = StockData.Dec(f["VASED_QTY"]), TO_LOC = goods.Loc }));
            // Every putaway row made by the manual putaways above is collected. An empty string
            // from VasManualPutaway is what the loop accepts as success. The confirm payload
            // carries putaway guids under the name pickIds.
            var putaways = InboundData.Rows("SELECT VAS_PUTAWAY_GUID FROM vas_putaway_detail WHERE VAS_ORDER_ID = @id", new { id }).Select(p => (string)p["VAS_PUTAWAY_GUID"]).ToArray();
            await InboundData.Post(host.Client, "VasAppService/ConfirmPutaway", new { id, pickIds = putaways });
            // Confirming the putaways is what moves the order to "90".
            Assert.Equal("90", VasStatus(id));
            // STATUS + 0 makes MySQL sort the codes as numbers. As text, "150" would sort between
            // "10" and "30". Only steps with an end date count, so 150 is expected to be absent.
            Assert.Equal(new[] { 10, 30, 50, 70, 90 }, InboundData.Rows("SELECT STATUS FROM vas_status WHERE ORDER_ID = @id AND EXECUTE_E_DATE IS NOT NULL ORDER BY STATUS + 0", new { id })
                .Select(r => Convert.ToInt32(r["STATUS"])));
            // Putting away all 7 returns the location to 5 and 5 and empties the dock.
            Assert.Equal((5m, 5m, 0m, 0m), (StockData.OnLoc(goods.Sku, goods.Loc), StockData.OnLoc(goods.Sku2, goods.Loc), StockData.OnLoc(goods.Sku, goods.Dock), StockData.OnLoc(goods.Sku2, goods.Dock)));
        }

        /// <summary>
        /// Runs the same order as the first V1 test, but stock-up replaces AutoAllocate.
        /// AutoStockupAsPossible writes stock-up rows and leaves the order at "10".
        /// AutoStockupConfirmAsPossible then picks those rows to the dock, and the order reaches
        /// "50" without any separate allocation call.
        /// </summary>
        [Fact]
        public async Task V1_a_vas_order_of_two_skus_is_stocked_up_by_the_owners_allocation_rule_and_picked_from_the_stock_up()
        {
            // As V1's goods and rule, with the owner's VAS stock-up switched on (SYS-10248) under a stock-up rule of one line.
            var goods = InboundData.NewGoodsOfTwo();
            // Beyond the first V1 seed, this adds a stock-up rule with one tracked field, SKU_ID,
            // makes it the owner's rule, and stores the owner setting. The setting's value
            // 'PrepVasShippingOrder' is what the stock-up rows are later expected to carry as
            // PRODUCTION_TYPE.
            InboundData.Exec("INSERT INTO lot_template_detail (LOT_TEMPLATE_ID, LOT_ATTR_FIELD, LOT_ATTR_NO, LOT_ATTR_SEQNO, IS_ACTIVE, LOT_ATTR_WEB_VISIBLE, LOT_ATTR_TYPE, LOT_ATTR_VALUE) "
                             + "SELECT LOT_TEMPLATE_ID, 'LOT_ATTR02', '02', 2, 'Y', 'Y', '40', 'G2' FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s;"
                             + "INSERT INTO allocate_rule (ALLOCATE_RULE_ID, IS_ACTIVE) VALUES (@o, 'Y'); INSERT INTO allocate_rule_detail (ALLOCATE_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE) VALUES (@o, 1, 1, 'Y');"
                             + "UPDATE sku_rule SET ALLOCATE_RULE_ID = @o WHERE OWNER_ID = @o;"
                             + "INSERT INTO stockup_rule (STOCKUP_RULE_ID, IS_ACTIVE) VALUES (@o, 'Y'); INSERT INTO stockup_rule_detail (STOCKUP_RULE_ID, FIELD_ID, IS_STOCKUP_TRACKING) VALUES (@o, 'SKU_ID', 'Y');"
                             + "UPDATE owner SET STOCKUP_RULE_ID = @o WHERE OWNER_ID = @o;"
                             + "INSERT INTO owner_work_setting (OWNER_ID, SETTING_ID, VALUE) VALUES (@o, 'SYS-10248', 'PrepVasShippingOrder');", new { o = goods.Owner, s = goods.Sku });
            InboundData.PutawayRule(goods);
            await InboundData.PutAwayStock(host.Client, goods, (goods.Sku, 5m), (goods.Sku2, 5m));
            InboundData.NumberRule("VAS_ORDER", "VO");
            // These are the same six VAS status codes as the first V1 test. They must exist before
            // the statuses "10" and "50" are checked below.
            await InboundData.SysCodes(host.Client, "VasStatus", 10, 30, 50, 70, 90, 150);
            var id = (string)await InboundData.Post(host.Client, "VasOrderService/CreateVasOrder",
                new { OWNER_ID = goods.Owner, VAS_CLASS_TYPE = "PACK", ORDER_FROM_SC = "Manual", VAS_LOC = goods.Dock, VAS_PUTAWAY_LOC = goods.Loc });
            foreach (var (sku, qty) in new[] { (goods.Sku, 3m), (goods.Sku2, 4m) })
                await InboundData.Post(host.Client, "VasOrderService/SaveVasOrderDetail", new { VAS_ORDER_ID = id, OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = sku, VAS_QTY = qty });

            // 3 of Sku and 4 of Sku2 are stocked up from the goods' location, each line for its whole quantity.
            Assert.All((JArray)await InboundData.Post(host.Client, "VasAppService/AutoStockupAsPossible", new { vasOrderId = id }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            // Summing STOCKUP_QTY per SKU, location and type lets a line split over several
            // stock-up rows compare as one tuple. ORDER BY SKU_ID matches the order of the
            // expected array.
            var stockups = InboundData.Rows("SELECT SKU_ID, SUM(STOCKUP_QTY) STOCKUP_QTY, LOC, PRODUCTION_TYPE FROM production_stockup_detail WHERE PRODUCTION_ORDER_ID = @id GROUP BY SKU_ID, LOC, PRODUCTION_TYPE ORDER BY SKU_ID", new { id });
            Assert.Equal(new[] { (goods.Sku, 3m, goods.Loc, "PrepVasShippingOrder"), (goods.Sku2, 4m, goods.Loc, "PrepVasShippingOrder") },
                stockups.Select(r => ((string)r["SKU_ID"], StockData.Dec(r["STOCKUP_QTY"]), (string)r["LOC"], (string)r["PRODUCTION_TYPE"])));
            // The order's own detail lines also record the stock-up quantities, 3 and 4.
            Assert.Equal(new[] { 3m, 4m }, InboundData.Rows("SELECT STOCKUP_QTY FROM vas_order_detail WHERE VAS_ORDER_ID = @id ORDER BY SKU_ID", new { id }).Select(r => StockData.Dec(r["STOCKUP_QTY"])));
            // The order status stays "10" while the separate STOCKUP_STATUS_SC reads "30", so
            // stocking up alone does not advance the order.
            Assert.Equal(("10", "30"), (VasStatus(id), Convert.ToString(InboundData.Scalar("SELECT STOCKUP_STATUS_SC FROM vas_order WHERE VAS_ORDER_ID = @id", new { id }))));

            // Confirming the stock-up allocates and picks it from the goods' location to the order's dock.
            Assert.All((JArray)await InboundData.Post(host.Client, "VasAppService/AutoStockupConfirmAsPossible", new { vasOrderId = id }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            // PICKED_QTY is summed per SKU, so confirming must have picked each stock-up in full:
            // 3 and 4.
            Assert.Equal(new[] { 3m, 4m }, InboundData.Rows("SELECT SUM(PICKED_QTY) PICKED_QTY FROM production_stockup_detail WHERE PRODUCTION_ORDER_ID = @id GROUP BY SKU_ID ORDER BY SKU_ID", new { id }).Select(r => StockData.Dec(r["PICKED_QTY"])));
            // The stock has the same shape as after the first V1 test's pick: 2 and 1 left on the
            // location, 3 and 4 on the dock.
            Assert.Equal((2m, 1m, 3m, 4m), (StockData.OnLoc(goods.Sku, goods.Loc), StockData.OnLoc(goods.Sku2, goods.Loc), StockData.OnLoc(goods.Sku, goods.Dock), StockData.OnLoc(goods.Sku2, goods.Dock)));
            Assert.Equal("50", VasStatus(id));
        }

        /// <summary>
        /// Convert.ToString turns whatever type the driver returns for VAS_STATUS_SC into text for
        /// comparison with "30" and similar codes. A null result becomes "".
        /// </summary>
        private static string VasStatus(string id) => Convert.ToString(InboundData.Scalar("SELECT VAS_STATUS_SC FROM vas_order WHERE VAS_ORDER_ID = @id", new { id }));

        /// <summary>
        /// The kit's BOM needs one of Sku and two of Sku2, so an order of 3 kits needs 3 of Sku and
        /// 6 of Sku2. Allocation and pick leave 2 and 2 on the location and move 3 and 6 to the
        /// dock. Receiving the kits then consumes both components on the dock and leaves 3 kits
        /// there.
        /// </summary>
        [Fact]
        public async Task V2_a_standard_assembly_order_takes_its_component_lines_from_the_active_bom()
        {
            // A kit of one of Sku and two of Sku2 (the active BOM), 5 and 8 of them in stock on the goods' location.
            var goods = InboundData.NewGoodsOfTwo();
            // The kit id replaces the first character of Sku with "K", so it keeps the rest of
            // Sku's id; for example "S123" would become "K123".
            var kit = "K" + goods.Sku.Substring(1);
            InboundData.Exec("INSERT INTO sku (OWNER_ID, SKU_ID, SKU_NAME, PACK_ID, LOT_TEMPLATE_ID, WH_ID, IS_ACTIVE) SELECT OWNER_ID, @k, @k, PACK_ID, LOT_TEMPLATE_ID, WH_ID, 'Y' FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s;"
                             + "INSERT INTO sku_rule (OWNER_ID, SKU_ID, IS_CONSUMABLES, IS_TRACK_VENDOR, IS_QC, IS_SERIAL, IS_SHELF_LIFE, WH_ID) SELECT OWNER_ID, @k, 'N', 'N', 'N', 'N', 'N', WH_ID FROM sku_rule WHERE OWNER_ID = @o AND SKU_ID = @s;"
                             + "INSERT INTO bom (BOM_ID, OWNER_ID, SKU_ID, IS_ACTIVE) VALUES (@k, @o, @k, 'Y');"
                             + "INSERT INTO bom_detail (BOM_ID, COMPONENT_SKU_ID, COMPONENT_SKU_NAME, BOM_QTY, LINE_ID) VALUES (@k, @s, @s, 1, 1), (@k, @s2, @s2, 2, 2)",
                new { k = kit, o = goods.Owner, s = goods.Sku, s2 = goods.Sku2 });
            InboundData.PutawayRule(goods);
            // Putting away 5 of Sku and 8 of Sku2 leaves 2 of each after 3 and 6 are picked.
            await InboundData.PutAwayStock(host.Client, goods, (goods.Sku, 5m), (goods.Sku2, 8m));
            // Separate number rules are registered for the order ids and for the pick detail ids,
            // both before the order is created.
            InboundData.NumberRule("ASSEMBLY_ORDER", "AS");
            InboundData.NumberRule("ASSEMBLY_PICK_DETAIL", "AP");
            // The order's steps come from the assembly status codes: new, allocated, picked, assembled, put away, closed.
            await InboundData.SysCodes(host.Client, "AssemblyStatus", 10, 30, 50, 70, 90, 150, 160);

            // With IsSaveBomDetail the order stores its BOM lines scaled by the order quantity: 3
            // × 1 and 3 × 2.
            var id = (string)await InboundData.Post(host.Client, "AssemblyService/AddAssemblyOrder", new
            {
                adto = new { OWNER_ID = goods.Owner, SKU_ID = kit, ASSEMBLY_QTY = 3m, ASSEMBLY_MODE = "Standard", ASSEMBLY_LOC = goods.Dock },
                param = new { IsSaveBomDetail = true }
            });
            // Status(id, "assembly") reads ASSEMBLY_STATUS from assembly_order. "10" confirms the
            // new order starts at the first code.
            Assert.Equal("10", Status(id, "assembly"));
            Assert.Equal(new[] { (goods.Sku, 3m), (goods.Sku2, 6m) }, InboundData.Rows("SELECT SKU_ID, ASSEMBLY_BOM_QTY FROM assembly_bom_detail WHERE ASSEMBLY_ID = @id ORDER BY LINE_ID", new { id })
                .Select(b => ((string)b["SKU_ID"], StockData.Dec(b["ASSEMBLY_BOM_QTY"]))));

            // Sku is the main component, whose lot the kits take.
            await InboundData.Post(host.Client, "AssemblyService/UpdateBomDetailIsMainAssembly", new { assemblyId = id, lineIds = new[] { 1m } });
            Assert.All((JArray)await InboundData.Post(host.Client, "AssemblyService/AssemblyAutoAllocate", new { assemblyIdList = new[] { id } }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            Assert.Equal("30", Status(id, "assembly"));
            // The assembly pick takes a list of order ids and returns one result row per item,
            // each of which must report IS_OK "Y".
            Assert.All((JArray)await InboundData.Post(host.Client, "AssemblyAppService/Pick", new { ids = new[] { id } }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            Assert.Equal("50", Status(id, "assembly"));
            Assert.Equal((2m, 2m, 3m, 6m), (StockData.OnLoc(goods.Sku, goods.Loc), StockData.OnLoc(goods.Sku2, goods.Loc), StockData.OnLoc(goods.Sku, goods.Dock), StockData.OnLoc(goods.Sku2, goods.Dock)));

            // The RF form receives the three kits on a pallet at the order's location.
            await InboundData.Post(host.Client, "BaseInfoService/ExeAssemblyOrder", new { assemblyId = id, receiveds = new[] { new { ASSEMBLY_QTY = 3m, LOC = goods.Dock, LPN_ID = "RF" + kit } } });
            Assert.Equal("70", Status(id, "assembly"));
            // Receiving all 3 kits marks every BOM line fully assembled: 3 of Sku and 6 of Sku2.
            Assert.Equal(new[] { (goods.Sku, 3m), (goods.Sku2, 6m) }, InboundData.Rows("SELECT SKU_ID, ASSEMBLED_QTY FROM assembly_bom_detail WHERE ASSEMBLY_ID = @id ORDER BY LINE_ID", new { id })
                .Select(b => ((string)b["SKU_ID"], StockData.Dec(b["ASSEMBLED_QTY"]))));
            // Sorting STATUS without + 0 is enough here: with codes no higher than 70, text and
            // numeric order give the same list.
            Assert.Equal(new[] { 10, 30, 50, 70 }, InboundData.Rows("SELECT STATUS FROM assembly_status WHERE ORDER_ID = @id AND EXECUTE_E_DATE IS NOT NULL ORDER BY STATUS", new { id })
                .Select(r => Convert.ToInt32(r["STATUS"])));
            // The components on the dock are consumed (3 − 3 and 6 − 6), and the 3 kits now sit on
            // the dock.
            Assert.Equal((0m, 0m, 3m), (StockData.OnLoc(goods.Sku, goods.Dock), StockData.OnLoc(goods.Sku2, goods.Dock), StockData.OnLoc(kit, goods.Dock)));
        }

        /// <summary>
        /// Only order creation is checked. No stock, rule or number rule for pick details is set
        /// up, and no sku_rule row is made for the kit.
        /// </summary>
        [Fact]
        public async Task V2_a_standard_assembly_order_of_a_kit_kept_under_another_sku_owner_is_created_with_the_kits_name_and_bom_lines()
        {
            // The kit is a SKU of a second owner (the order's SKU owner); its active BOM is the order owner's.
            var goods = InboundData.NewGoodsOfTwo();
            // A second set of goods supplies a distinct owner id to act as the kit's SKU owner.
            var skuOwner = InboundData.NewGoods().Owner;
            var kit = "K" + goods.Sku.Substring(1);
            // The kit's sku row belongs to the second owner, while the BOM and its detail rows,
            // with an explicit OWNER_ID, belong to the order's owner.
            InboundData.Exec("INSERT INTO sku (OWNER_ID, SKU_ID, SKU_NAME, PACK_ID, LOT_TEMPLATE_ID, WH_ID, IS_ACTIVE) SELECT @so, @k, @k, PACK_ID, LOT_TEMPLATE_ID, WH_ID, 'Y' FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s;"
                             + "INSERT INTO bom (BOM_ID, OWNER_ID, SKU_ID, IS_ACTIVE) VALUES (@k, @o, @k, 'Y');"
                             + "INSERT INTO bom_detail (BOM_ID, OWNER_ID, COMPONENT_SKU_ID, COMPONENT_SKU_NAME, BOM_QTY, LINE_ID) VALUES (@k, @o, @s, @s, 1, 1), (@k, @o, @s2, @s2, 2, 2)",
                new { k = kit, o = goods.Owner, so = skuOwner, s = goods.Sku, s2 = goods.Sku2 });
            InboundData.NumberRule("ASSEMBLY_ORDER", "AS");
            await InboundData.SysCodes(host.Client, "AssemblyStatus", 10, 30, 50, 70, 90, 150, 160);

            // The app service reads the standard mode as its code, "10".
            const string AssemblyStandard = "10";
            // This endpoint takes the order under "order", with both OWNER_ID and SKU_OWNER_ID,
            // and returns the new order id.
            var id = (string)await InboundData.Post(host.Client, "AssemblyAppService/Create", new
            {
                order = new { OWNER_ID = goods.Owner, SKU_OWNER_ID = skuOwner, SKU_ID = kit, ASSEMBLY_QTY = 3m, ASSEMBLY_MODE = AssemblyStandard, ASSEMBLY_LOC = goods.Dock, ASSEMBLY_PUTAWAY_LOC = goods.Loc }
            });
            // Assert.Single fails unless exactly one order row exists for the returned id.
            var order = Assert.Single(InboundData.Rows("SELECT SKU_OWNER_ID, SKU_ID, SKU_NAME FROM assembly_order WHERE ASSEMBLY_ID = @id", new { id }));
            // SKU_NAME is expected to equal the kit id, because the kit's sku row was inserted
            // with SKU_NAME = @k.
            Assert.Equal((skuOwner, kit, kit), ((string)order["SKU_OWNER_ID"], (string)order["SKU_ID"], (string)order["SKU_NAME"]));
            // The BOM lines scale by 3, as in the first V2 test: 3 of Sku and 6 of Sku2.
            Assert.Equal(new[] { (goods.Sku, 3m), (goods.Sku2, 6m) }, InboundData.Rows("SELECT SKU_ID, ASSEMBLY_BOM_QTY FROM assembly_bom_detail WHERE ASSEMBLY_ID = @id ORDER BY LINE_ID", new { id })
                .Select(b => ((string)b["SKU_ID"], StockData.Dec(b["ASSEMBLY_BOM_QTY"]))));
        }

        [Fact]
        public async Task V4_a_scrap_report_of_a_produced_assembly_order_on_its_line_is_saved_new()
        {
            // OutboundData gives its own Exec, Try, Post and Scalar, which take parameters as
            // name–value tuples. Its Run value makes the ids of this test's rows distinct.
            var data = await OutboundData.Create(host);
            var assembly = "AS" + data.Run;
            var line = "PL" + data.Run;
            // Seeds a production line and an assembly order at status 70 on that line, dated
            // today. INSERT IGNORE adds the PRODUCE_SCRAP number generator; a row clashing on a
            // unique key is skipped instead of failing the batch.
            await data.Exec("INSERT INTO production_line (PRODUCTION_LINE_ID) VALUES (@l);" +
                            "INSERT INTO assembly_order (ASSEMBLY_ID, OWNER_ID, SKU_ID, ASSEMBLY_STATUS, ACTUAL_PRODUCT_DATE, PRODUCTION_LINE) VALUES (@a, @o, @s, 70, CURDATE(), @l);" +
                            "INSERT IGNORE INTO next_number_gen (KEY_NAME, ALPHA_PREFIX, BUFFER_SIZE, IS_DATE_BASED, IS_GUID, IS_INCREASE_LENGTH, IS_REF_TO_TABLE, " +
                            "IS_RESET_MONTH, IS_RESET_YEAR, LEADING_ZEROS, NEXT_NUMBER, TOTAL_LENGTH, WH_ID) VALUES ('PRODUCE_SCRAP', 'PS', 1, 'N', 'N', 'Y', 'N', 'N', 'N', 'Y', 0, 8, 'T1.W1');",
                ("@l", line), ("@a", assembly), ("@o", data.Owner), ("@s", data.Sku));

            // The line id "X" + line matches no seeded production line, and the save is refused
            // with VAS_000206. Here the error is read as an object with an "error" field.
            var (ok, error) = await data.Try("ProduceScrapService/SaveProduceScrap", new { PRODUCE_PROCESS_DATE = DateTime.Today, PRODUCE_LINE_ID = "X" + line, PRODUCE_ORDER_ID = assembly });
            Assert.False(ok);
            Assert.Contains("VAS_000206", (string)error["error"]);

            // With the seeded line and the produced order, the save succeeds and returns the new
            // scrap report's id.
            var id = (string)await data.Post("ProduceScrapService/SaveProduceScrap", new { PRODUCE_PROCESS_DATE = DateTime.Today, PRODUCE_LINE_ID = line, PRODUCE_ORDER_ID = assembly });
            Assert.Equal(assembly, await data.Scalar("SELECT PRODUCE_ORDER_ID FROM produce_scrap WHERE PRODUCE_SCRAP_ID = @id", ("@id", id)));
            // A freshly saved scrap report is expected to start at status 10.
            Assert.Equal(10, Convert.ToInt32(await data.Scalar("SELECT PRODUCE_SCRAP_STATUS_SC FROM produce_scrap WHERE PRODUCE_SCRAP_ID = @id", ("@id", id))));
        }

        [Fact]
        public async Task V4_an_orders_two_lines_become_requirements_of_the_types_standard_process_and_a_plan_makes_their_vas_order()
        {
            // An order's two lines become two requirements of the type's standard process. A plan
            // naming another process is refused. The accepted plan, once confirmed, makes a VAS
            // order for the planned requirement only.
            var client = host.Client;
            // Goods of two SKUs whose lot template holds the Pack service's group (G2).
            var goods = InboundData.NewGoodsOfTwo();
            InboundData.Exec("INSERT INTO lot_template_detail (LOT_TEMPLATE_ID, LOT_ATTR_FIELD, LOT_ATTR_NO, LOT_ATTR_SEQNO, IS_ACTIVE, LOT_ATTR_WEB_VISIBLE, LOT_ATTR_TYPE, LOT_ATTR_VALUE) "
                             + "SELECT LOT_TEMPLATE_ID, 'LOT_ATTR02', '02', 2, 'Y', 'Y', '40', 'G2' FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s", new { o = goods.Owner, s = goods.Sku });
            var flow = "OP" + goods.Owner;
            // Saves an operation flow for the owner's "SO" orders with two steps in sequence. The
            // endpoint answers true on success.
            Assert.True((bool)await InboundData.Post(client, "OwnerService/SaveOwnerOpFlow", new
            {
                OOPS_GUID = flow, OWNER_ID = goods.Owner, WH_ID = "W1", ORDER_TYPE_SC = "SO", IS_ACTIVE = "Y",
                OpSettingList = new[] { new { OOPS_GUID = flow, EXECUTE_STEP_SC = 20, SEQ_NO = 1m }, new { OOPS_GUID = flow, EXECUTE_STEP_SC = 60, SEQ_NO = 2m } }
            }));
            var order = "SO" + goods.Owner;
            // The two order lines, 3 of Sku and 4 of Sku2, become ORDER_LINE_ID 1 and 2 in the
            // requirements checked below.
            await InboundData.Post(client, "ShippingOrderService/CreateOrder", new
            {
                SHIPPING_ORDER_ID = order, OWNER_ID = goods.Owner, ORDER_TYPE_SC = "SO",
                ShippingOrderDetailList = new[] { new { SKU_ID = goods.Sku, ORDER_QTY = 3m }, new { SKU_ID = goods.Sku2, ORDER_QTY = 4m } }
            });
            // Number rules for requirements, plans and VAS orders are registered before the
            // submit, plan and confirm steps that need them.
            InboundData.NumberRule("MANUFACTURE_REQUIRED", "MR");
            InboundData.NumberRule("MANUFACTURE_PLAN", "MP");
            InboundData.NumberRule("VAS_ORDER", "VO");

            // The type's standard process comes from the configuration centre (Suite:ManufactureTypes: Outbound, PACK).
            var submitted = (JArray)await InboundData.Post(client, "BaseInfoService/SubmitManufactureRequirement", new { shippingOrderIds = new[] { order } });
            // One order was submitted, so a single result row is expected, and it must be IS_OK
            // "Y".
            Assert.Equal("Y", (string)submitted.Single()["IS_OK"]);
            var required = InboundData.Rows("SELECT MANUFACTURE_REQUIRED_ID, MANUFACTURE_REQUIRED_TYPE_SC, ORDER_LINE_ID, SKU_ID, REQUIREMENT_QTY, MANUFACTURE_STANDARD_PROCESSES FROM manufacture_required WHERE SHIPPING_ORDER_ID = @order ORDER BY ORDER_LINE_ID", new { order });
            // ORDER_LINE_ID and REQUIREMENT_QTY are cast straight to decimal. This unboxing fails
            // with an InvalidCastException unless the driver returns exactly decimal, unlike the
            // StockData.Dec reads elsewhere.
            Assert.Equal(new[] { ("Outbound", 1m, goods.Sku, 3m, "PACK"), ("Outbound", 2m, goods.Sku2, 4m, "PACK") },
                required.Select(r => ((string)r["MANUFACTURE_REQUIRED_TYPE_SC"], (decimal)r["ORDER_LINE_ID"], (string)r["SKU_ID"], (decimal)r["REQUIREMENT_QTY"], (string)r["MANUFACTURE_STANDARD_PROCESSES"])));
            // Submitting also flags the shipping order itself as submitted.
            Assert.Equal("Y", InboundData.Scalar("SELECT IS_PRODUCT_SUBMIT FROM shipping_order WHERE SHIPPING_ORDER_ID = @order", new { order }));

            var line = "PL" + goods.Owner;
            // Each object carries a "$type" naming its DTO so the endpoint can bind it. An empty
            // answer is expected on success. The line produces on goods.Loc and completes on
            // goods.Dock.
            Assert.Empty((JArray)await InboundData.Post(client, "BaseInfoService/SaveProductLine", new
            {
                objectList = new[] { new JObject { ["$type"] = "ProductionLineEditDTO", ["PRODUCTION_LINE_ID"] = line, ["PRODUCTION_LOC"] = goods.Loc, ["COMPLETE_LOC"] = goods.Dock, ["PERWEEK_WORK_DAYS"] = 5 } }
            }));
            // Only the first requirement (Sku, 3) is planned, so the VAS order later holds one
            // detail line.
            var requirement = (string)required[0]["MANUFACTURE_REQUIRED_ID"];
            // The plan builder fixes 3 per day on the new line, starting tomorrow, and varies only
            // the processes.
            object Plan(string processes) => new { model = new { MANUFACTURE_REQUIRED_ID = requirement, PLAN_DAY_QTY = 3m, PRODUCTION_LINE_ID = line, MANUFACTURE_PLAN_BEGIN_DATE = DateTime.Today.AddDays(1), MANUFACTURE_PROCESSES = processes } };
            // A plan without the standard process is refused.
            var (ok, text) = await InboundData.TryPost(client, "ManufacturePlanService/Create", Plan("LABEL"));
            Assert.False(ok);
            Assert.Contains("VAS_000198", text);
            // Naming the standard process "PACK" is accepted. The plan id is then read from
            // manufacture_plan by its requirement.
            await InboundData.Post(client, "ManufacturePlanService/Create", Plan("PACK"));
            var plan = (string)InboundData.Scalar("SELECT MANUFACTURE_PLAN_ID FROM manufacture_plan WHERE MANUFACTURE_REQUIRED_ID = @requirement", new { requirement });
            await InboundData.Post(client, "ManufacturePlanService/Confirm", new { manufacturePlanId = plan });
            // The status filter returns the VAS order id only if confirming moved the plan to 20.
            // Otherwise vas is null and the row queries below find nothing.
            var vas = (string)InboundData.Scalar("SELECT MANUFACTURE_ORDER_ID FROM manufacture_plan WHERE MANUFACTURE_PLAN_ID = @plan AND MANUFACTURE_PLAN_STATUS_SC = 20", new { plan });
            // The VAS order is expected on goods.Loc, the line's production location rather than
            // its completion dock, and it is linked back to the shipping order.
            Assert.Equal(("PACK", goods.Loc, order), InboundData.Rows("SELECT VAS_CLASS_TYPE, VAS_LOC, SHIPPING_ORDER_ID FROM vas_order WHERE VAS_ORDER_ID = @vas", new { vas })
                .Select(r => ((string)r["VAS_CLASS_TYPE"], (string)r["VAS_LOC"], (string)r["SHIPPING_ORDER_ID"])).Single());
            // The VAS order's single detail carries the planned requirement: 3 of Sku.
            Assert.Equal((goods.Sku, 3m), InboundData.Rows("SELECT SKU_ID, VAS_QTY FROM vas_order_detail WHERE VAS_ORDER_ID = @vas", new { vas })
                .Select(r => ((string)r["SKU_ID"], (decimal)r["VAS_QTY"])).Single());
        }

        /// <summary>
        /// A disassembly order of 2 of a kit of the goods' owner (BOM: one of Sku, two of Sku2; 2 in stock on the goods'
        /// location), allocated and picked to the goods' dock.
        /// </summary>
        private async Task<(InboundData.Goods goods, string kit, string id)> PickedKitOrder()
        {
            // Sets up the kit and its BOM, puts 2 kits on the location, and creates a 2-kit order
            // whose BOM lines scale to 2 × 1 and 2 × 2. Allocation and pick then move both kits to
            // the dock. Callers continue from status "50".
            var goods = InboundData.NewGoodsOfTwo();
            var kit = "K" + goods.Sku.Substring(1);
            InboundData.Exec("INSERT INTO sku (OWNER_ID, SKU_ID, SKU_NAME, PACK_ID, LOT_TEMPLATE_ID, WH_ID, IS_ACTIVE) SELECT OWNER_ID, @k, @k, PACK_ID, LOT_TEMPLATE_ID, WH_ID, 'Y' FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s;"
                             + "INSERT INTO bom (BOM_ID, OWNER_ID, SKU_ID, IS_ACTIVE) VALUES (@k, @o, @k, 'Y');"
                             + "INSERT INTO bom_detail (BOM_ID, COMPONENT_SKU_ID, COMPONENT_SKU_NAME, BOM_QTY, LINE_ID) VALUES (@k, @s, @s, 1, 1), (@k, @s2, @s2, 2, 2)",
                new { k = kit, o = goods.Owner, s = goods.Sku, s2 = goods.Sku2 });
            // This overload takes the kit, so its putaway rule covers the kit that is put away
            // next.
            InboundData.PutawayRule(goods, kit);
            await InboundData.PutAwayStock(host.Client, goods, (kit, 2m));
            InboundData.NumberRule("DISASSEMBLY_ORDER", "DS");
            InboundData.NumberRule("DISASSEMBLY_PICK_DETAIL", "DP");
            // The order's steps come from the disassembly status codes: new, allocated, picked, disassembled, put away, closed.
            await InboundData.SysCodes(host.Client, "DisassemblyStatus", 10, 30, 50, 70, 90, 150, 160);

            // With IsSaveBomDetail the order stores its component lines scaled by the 2 kits,
            // which the following assertion checks.
            var id = (string)await InboundData.Post(host.Client, "DisassemblyService/AddDisassemblyOrder", new
            {
                dto = new { OWNER_ID = goods.Owner, SKU_ID = kit, DISASSEMBLY_QTY = 2m, DISASSEMBLY_MODE = "Standard", DISASSEMBLY_LOC = goods.Dock },
                param = new { IsSaveBomDetail = true }
            });
            Assert.Equal(new[] { (goods.Sku, 2m), (goods.Sku2, 4m) }, InboundData.Rows("SELECT SKU_ID, DISASSEMBLY_BOM_QTY FROM disassembly_bom_detail WHERE DISASSEMBLY_ID = @id ORDER BY LINE_ID", new { id })
                .Select(b => ((string)b["SKU_ID"], StockData.Dec(b["DISASSEMBLY_BOM_QTY"]))));

            Assert.All((JArray)await InboundData.Post(host.Client, "DisassemblyService/AutoAllocate", new { disassemblyId = id }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            Assert.Equal("30", Status(id));
            // Confirming the pick takes the order from "30" to "50" and moves both kits to
            // goods.Dock.
            await InboundData.Post(host.Client, "DisassemblyService/DisassemblyConfirmPick", new { disassemblyIds = new[] { id } });
            Assert.Equal("50", Status(id));
            Assert.Equal(2m, StockData.OnLoc(kit, goods.Dock));
            return (goods, kit, id);
        }

        /// <summary>
        /// The order name is spliced into both the column and the table. The default "disassembly"
        /// reads DISASSEMBLY_STATUS from disassembly_order by DISASSEMBLY_ID, and "assembly" reads
        /// the assembly columns. Callers here pass only those two literals.
        /// </summary>
        private static string Status(string id, string order = "disassembly") => Convert.ToString(InboundData.Scalar($"SELECT {order.ToUpperInvariant()}_STATUS FROM {order}_order WHERE {order.ToUpperInvariant()}_ID = @id", new { id }));

        [Fact]
        public async Task V3_a_kit_is_allocated_picked_disassembled_into_its_two_components_put_away_and_closed()
        {
            // Starts from the shared setup: 2 kits picked to the dock, with the order at "50".
            var (goods, kit, id) = await PickedKitOrder();

            // This form takes a list of order ids with no received rows and disassembles every
            // picked kit at once, moving the order to "70".
            Assert.All((JArray)await InboundData.Post(host.Client, "DisassemblyService/ExeDisassemblyOrder", new { disassemblyIds = new[] { id } }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            Assert.Equal("70", Status(id));
            // The detail lines are kept, because each one is put away below by its LINE_ID and
            // quantity.
            var parts = InboundData.Rows("SELECT LINE_ID, SKU_ID, DISASSEMBLY_QTY FROM disassembly_detail WHERE DISASSEMBLY_ID = @id ORDER BY SKU_ID", new { id });
            // Two kits give 2 × 1 of Sku and 2 × 2 of Sku2.
            Assert.Equal(new[] { (goods.Sku, 2m), (goods.Sku2, 4m) }, parts.Select(d => ((string)d["SKU_ID"], StockData.Dec(d["DISASSEMBLY_QTY"]))));
            // The kits leave the dock and their components take their place: 0 kits, 2 of Sku and
            // 4 of Sku2.
            Assert.Equal((0m, 2m, 4m), (StockData.OnLoc(kit, goods.Dock), StockData.OnLoc(goods.Sku, goods.Dock), StockData.OnLoc(goods.Sku2, goods.Dock)));

            // Each detail line is put away to goods.Loc for its whole quantity. An empty string
            // answer is taken as success.
            foreach (var part in parts)
                Assert.Equal("", (string)await InboundData.Post(host.Client, "DisassemblyService/DisassemblyManualPutaway", new { DISASSEMBLY_ID = id, LINE_ID = StockData.Dec(part["LINE_ID"]), PUTAWAY_QTY = StockData.Dec(part["DISASSEMBLY_QTY"]), TO_LOC = goods.Loc }));
            // The putaway rows are confirmed by their DISASSEMBLY_PICK_ID values, sent as
            // putPickId, and again "" is expected.
            var putaways = InboundData.Rows("SELECT DISASSEMBLY_PICK_ID FROM disassembly_putaway_detail WHERE DISASSEMBLY_ID = @id", new { id }).Select(p => (string)p["DISASSEMBLY_PICK_ID"]).ToArray();
            Assert.Equal("", (string)await InboundData.Post(host.Client, "DisassemblyService/DisassemblyPutaway", new { putPickId = putaways }));
            Assert.Equal("90", Status(id));
            // All components are now on goods.Loc (2 and 4), and the dock holds no Sku2.
            Assert.Equal((2m, 4m, 0m), (StockData.OnLoc(goods.Sku, goods.Loc), StockData.OnLoc(goods.Sku2, goods.Loc), StockData.OnLoc(goods.Sku2, goods.Dock)));

            // Closing moves the put-away order from "90" to "150".
            await InboundData.Post(host.Client, "DisassemblyService/DisassemblyOrderClose", new { disassemblyIds = new[] { id } });
            Assert.Equal("150", Status(id));
        }

        [Fact]
        public async Task V3_the_rf_form_receives_the_kits_components_on_a_pallet_over_two_scans_and_keeps_the_order_open_until_the_last()
        {
            // Unlike the batch form, each RF call names the order and sends received rows. These
            // rows must add up to whole kits before anything leaves the picked state.
            var (goods, kit, id) = await PickedKitOrder();
            // Every scan uses the same pallet, "RF" + kit, and gives no location.
            object Received(string sku, decimal qty) => new { SKU_ID = sku, DISASSEMBLY_QTY = qty, LPN_ID = "RF" + kit };

            // More of a component than the picked kits hold is refused, and nothing is stored.
            var (ok, error) = await InboundData.TryPost(host.Client, "BaseInfoService/ExeDisassemblyOrder", new { disassemblyId = id, receiveds = new[] { Received(goods.Sku, 3m) } });
            Assert.False(ok);
            Assert.Contains("VAS_000167", error);

            // One of Sku first: no kit is whole yet, so the kits stay picked and the order open.
            await InboundData.Post(host.Client, "BaseInfoService/ExeDisassemblyOrder", new { disassemblyId = id, receiveds = new[] { Received(goods.Sku, 1m) } });
            Assert.Equal("50", Status(id));
            Assert.Equal((2m, 1m), (StockData.OnLoc(kit, goods.Dock), StockData.OnLoc(goods.Sku, goods.Dock)));

            // The rest of both components: the two kits leave and the order is disassembled.
            await InboundData.Post(host.Client, "BaseInfoService/ExeDisassemblyOrder", new { disassemblyId = id, receiveds = new[] { Received(goods.Sku, 1m), Received(goods.Sku2, 4m) } });
            Assert.Equal("70", Status(id));
            // The confirmed quantities add up both calls: 1 + 1 of Sku and 4 of Sku2.
            Assert.Equal(new[] { (goods.Sku, 2m), (goods.Sku2, 4m) }, InboundData.Rows("SELECT SKU_ID, DISASSEMBLY_CONFIRM_QTY FROM disassembly_bom_detail WHERE DISASSEMBLY_ID = @id ORDER BY LINE_ID", new { id })
                .Select(b => ((string)b["SKU_ID"], StockData.Dec(b["DISASSEMBLY_CONFIRM_QTY"]))));
            // Each received row across the two calls becomes its own detail line, in scan order:
            // Sku 1, Sku 1, then Sku2 4, all on the same pallet.
            Assert.Equal(new[] { (goods.Sku, 1m, "RF" + kit), (goods.Sku, 1m, "RF" + kit), (goods.Sku2, 4m, "RF" + kit) },
                InboundData.Rows("SELECT SKU_ID, DISASSEMBLY_QTY, LPN_ID FROM disassembly_detail WHERE DISASSEMBLY_ID = @id ORDER BY LINE_ID", new { id })
                    .Select(d => ((string)d["SKU_ID"], StockData.Dec(d["DISASSEMBLY_QTY"]), (string)d["LPN_ID"])));
            // The 2 kits move from picked to disassembled on the pick rows: picked sums to 0 and
            // disassembled to 2.
            Assert.Equal((0m, 2m), (StockData.Dec(InboundData.Scalar("SELECT SUM(PICKED_QTY) FROM disassembly_pick_detail WHERE DISASSEMBLY_ID = @id", new { id })),
                StockData.Dec(InboundData.Scalar("SELECT SUM(DISASSEMBLED_QTY) FROM disassembly_pick_detail WHERE DISASSEMBLY_ID = @id", new { id }))));
            // The kits are gone from the dock, and the components sit there as 2 of Sku and 4 of
            // Sku2.
            Assert.Equal((0m, 2m, 4m), (StockData.OnLoc(kit, goods.Dock), StockData.OnLoc(goods.Sku, goods.Dock), StockData.OnLoc(goods.Sku2, goods.Dock)));
        }

        /// <summary>
        /// CofirPlanAllocation of two plans whose first is refused (an unknown id): the second is still confirmed into its
        /// VAS order and then goes on to its auto allocation (AutoAllication), which answers for the plan on its own; here
        /// it refuses with VAS_000370, as no pick of the allocated order carries a lot change of the plan's processes.
        /// </summary>
        [Fact]
        public async Task V4_a_plan_confirmed_after_a_refused_one_still_goes_on_to_its_auto_allocation()
        {
            var client = host.Client;
            var goods = InboundData.NewGoodsOfTwo();
            InboundData.Exec("INSERT INTO lot_template_detail (LOT_TEMPLATE_ID, LOT_ATTR_FIELD, LOT_ATTR_NO, LOT_ATTR_SEQNO, IS_ACTIVE, LOT_ATTR_WEB_VISIBLE, LOT_ATTR_TYPE, LOT_ATTR_VALUE) "
                             + "SELECT LOT_TEMPLATE_ID, 'LOT_ATTR02', '02', 2, 'Y', 'Y', '40', 'G2' FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s", new { o = goods.Owner, s = goods.Sku });
            // Sets up the owner's sales-order flow before the shipping order is created and
            // submitted.
            await InboundData.SalesOrderFlow(client, goods);
            InboundData.PutawayRule(goods);
            // Only Sku is stocked, 5 of it, which is enough for the single order line of 3.
            await InboundData.PutAwayStock(client, goods, (goods.Sku, 5m));
            await InboundData.SysCodes(client, "VasStatus", 10, 30, 50, 70, 90, 150);
            InboundData.NumberRule("MANUFACTURE_REQUIRED", "MR");
            InboundData.NumberRule("MANUFACTURE_PLAN", "MP");
            InboundData.NumberRule("VAS_ORDER", "VO");
            var order = "SO" + goods.Owner;
            await InboundData.Post(client, "ShippingOrderService/CreateOrder", new
            {
                SHIPPING_ORDER_ID = order, OWNER_ID = goods.Owner, ORDER_TYPE_SC = "SO",
                ShippingOrderDetailList = new[] { new { SKU_ID = goods.Sku, ORDER_QTY = 3m } }
            });
            // The single result row of the submit must be IS_OK "Y" before a plan can be made for
            // the requirement.
            Assert.Equal("Y", (string)((JArray)await InboundData.Post(client, "BaseInfoService/SubmitManufactureRequirement", new { shippingOrderIds = new[] { order } })).Single()["IS_OK"]);
            // Assert.Contains needs only one successful row here, unlike the Assert.All checks
            // elsewhere, which need every row to succeed.
            Assert.Contains((JArray)await InboundData.Post(client, "AllocationAppService/AutoAllocateAsPossible", new { shippingOrderId = order }), r => (string)r["IS_OK"] == "Y");
            var line = "PL" + goods.Owner;
            Assert.Empty((JArray)await InboundData.Post(client, "BaseInfoService/SaveProductLine", new
            {
                objectList = new[] { new JObject { ["$type"] = "ProductionLineEditDTO", ["PRODUCTION_LINE_ID"] = line, ["PRODUCTION_LOC"] = goods.Loc, ["COMPLETE_LOC"] = goods.Dock, ["PERWEEK_WORK_DAYS"] = 5 } }
            }));
            // The order has one line, so the first requirement read for it is the only one.
            var requirement = (string)InboundData.Scalar("SELECT MANUFACTURE_REQUIRED_ID FROM manufacture_required WHERE SHIPPING_ORDER_ID = @order", new { order });
            var plan = (string)await InboundData.Post(client, "ManufacturePlanService/Create", new { model = new { MANUFACTURE_REQUIRED_ID = requirement, PLAN_DAY_QTY = 3m, PRODUCTION_LINE_ID = line, MANUFACTURE_PLAN_BEGIN_DATE = DateTime.Today.AddDays(1), MANUFACTURE_PROCESSES = "PACK" } });

            // A fresh key with the plan prefix, which is expected to match no plan and to be
            // refused with VAS_000007.
            var unknown = InboundData.Key("MP");
            // The unknown id is sent first, so the result shows the refusal does not stop the
            // second plan.
            var results = (JArray)await InboundData.Post(client, "BaseInfoService/CofirPlanAllocation", new { manufacturePlanIds = new[] { unknown, plan } });

            // Three rows are expected: the unknown id refused, the plan confirmed with ERROR_MSG
            // null (a JSON null casts to a null string), and a second row for the same plan from
            // its auto allocation, refused with VAS_000370.
            Assert.Equal(new[] { (unknown, "N", "VAS_000007"), (plan, "Y", null), (plan, "N", "VAS_000370") },
                results.Select(r => ((string)r["DATA_ID"], (string)r["IS_OK"], (string)r["ERROR_MSG"])));
            // Although its auto allocation was refused, the plan still reaches status 20 and keeps
            // its VAS order.
            var vas = (string)InboundData.Scalar("SELECT MANUFACTURE_ORDER_ID FROM manufacture_plan WHERE MANUFACTURE_PLAN_ID = @plan AND MANUFACTURE_PLAN_STATUS_SC = 20", new { plan });
            // The VAS order carries the requirement's single line: 3 of Sku.
            Assert.Equal((goods.Sku, 3m), InboundData.Rows("SELECT SKU_ID, VAS_QTY FROM vas_order_detail WHERE VAS_ORDER_ID = @vas", new { vas })
                .Select(r => ((string)r["SKU_ID"], (decimal)r["VAS_QTY"])).Single());
        }

        [Fact]
        public async Task V4_a_plan_made_for_the_second_of_two_requirements_answers_its_own_id()
        {
            // No shipping order is involved. Both requirements are created by hand, and only the
            // plan row's stored fields are checked.
            var goods = InboundData.NewGoodsOfTwo();
            InboundData.NumberRule("MANUFACTURE_REQUIRED", "MR");
            InboundData.NumberRule("MANUFACTURE_PLAN", "MP");
            // Two requirements of the owner (3 of each SKU), of the Outbound type.
            var required = new System.Collections.Generic.List<string>();
            // The requirements are created in order, Sku then Sku2, so required[1] is the id of
            // the Sku2 requirement.
            foreach (var sku in new[] { goods.Sku, goods.Sku2 })
                required.Add((string)await InboundData.Post(host.Client, "BaseInfoService/CreateManufactureRequired", new { model = new { MANUFACTURE_REQUIRED_TYPE_SC = "Outbound", MANUFACTURE_REQUIRED_FROM_SC = "FromManual", OWNER_ID = goods.Owner, SKU_ID = sku, REQUIREMENT_QTY = 3m } }));
            var line = "PL" + goods.Owner;
            Assert.Empty((JArray)await InboundData.Post(host.Client, "BaseInfoService/SaveProductLine", new
            {
                objectList = new[] { new JObject { ["$type"] = "ProductionLineEditDTO", ["PRODUCTION_LINE_ID"] = line, ["PRODUCTION_LOC"] = goods.Loc, ["COMPLETE_LOC"] = goods.Dock, ["PERWEEK_WORK_DAYS"] = 5 } }
            }));

            // The plan is made for the second requirement with 2 per day, which differs from the 3
            // used elsewhere, so a stored copy of another plan's values would show.
            var plan = (string)await InboundData.Post(host.Client, "ManufacturePlanService/Create", new { model = new { MANUFACTURE_REQUIRED_ID = required[1], PLAN_DAY_QTY = 2m, PRODUCTION_LINE_ID = line, MANUFACTURE_PLAN_BEGIN_DATE = DateTime.Today.AddDays(1), MANUFACTURE_PROCESSES = "PACK" } });

            var stored = Assert.Single(InboundData.Rows("SELECT MANUFACTURE_REQUIRED_ID, PLAN_DAY_QTY, PRODUCTION_LINE_ID, MANUFACTURE_PLAN_STATUS_SC FROM manufacture_plan WHERE MANUFACTURE_PLAN_ID = @plan", new { plan }));
            // The stored plan must name required[1], not the first requirement, and must start at
            // status 10.
            Assert.Equal((required[1], 2m, line, 10), ((string)stored["MANUFACTURE_REQUIRED_ID"], StockData.Dec(stored["PLAN_DAY_QTY"]), (string)stored["PRODUCTION_LINE_ID"], Convert.ToInt32(stored["MANUFACTURE_PLAN_STATUS_SC"])));
        }

        [Fact]
        public async Task V3_the_rf_form_by_lot_spreads_a_component_over_three_kit_picks_each_by_what_it_holds()
        {
            // The kit and BOM are as in PickedKitOrder, but 5 kits are ordered, so the pick is
            // split into several lines.
            var goods = InboundData.NewGoodsOfTwo();
            var kit = "K" + goods.Sku.Substring(1);
            InboundData.Exec("INSERT INTO sku (OWNER_ID, SKU_ID, SKU_NAME, PACK_ID, LOT_TEMPLATE_ID, WH_ID, IS_ACTIVE) SELECT OWNER_ID, @k, @k, PACK_ID, LOT_TEMPLATE_ID, WH_ID, 'Y' FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s;"
                             + "INSERT INTO bom (BOM_ID, OWNER_ID, SKU_ID, IS_ACTIVE) VALUES (@k, @o, @k, 'Y');"
                             + "INSERT INTO bom_detail (BOM_ID, COMPONENT_SKU_ID, COMPONENT_SKU_NAME, BOM_QTY, LINE_ID) VALUES (@k, @s, @s, 1, 1), (@k, @s2, @s2, 2, 2)",
                new { k = kit, o = goods.Owner, s = goods.Sku, s2 = goods.Sku2 });
            InboundData.PutawayRule(goods, kit);
            // Five kits on three pallets (2, 2 and 1), so the order of five is picked in three pick lines.
            await InboundData.PutAwayStock(host.Client, goods, (kit, 5m));
            InboundData.NumberRule("DISASSEMBLY_ORDER", "DS");
            InboundData.NumberRule("DISASSEMBLY_PICK_DETAIL", "DP");
            await InboundData.SysCodes(host.Client, "DisassemblyStatus", 10, 30, 50, 70, 90, 150, 160);
            // The order of 5 kits scales its BOM lines to 5 of Sku and 10 of Sku2.
            var id = (string)await InboundData.Post(host.Client, "DisassemblyService/AddDisassemblyOrder", new
            {
                dto = new { OWNER_ID = goods.Owner, SKU_ID = kit, DISASSEMBLY_QTY = 5m, DISASSEMBLY_MODE = "Standard", DISASSEMBLY_LOC = goods.Dock },
                param = new { IsSaveBomDetail = true }
            });
            Assert.All((JArray)await InboundData.Post(host.Client, "DisassemblyService/AutoAllocate", new { disassemblyId = id }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            await InboundData.Post(host.Client, "DisassemblyService/DisassemblyConfirmPick", new { disassemblyIds = new[] { id } });
            // COUNT(*) comes back as a long, so it is compared with 3L. An int 3 would not be
            // equal as an object.
            Assert.Equal(3L, InboundData.Scalar("SELECT COUNT(*) FROM disassembly_pick_detail WHERE DISASSEMBLY_ID = @id AND PICKED_QTY > 0", new { id }));
            // The pallet's ten serials of Sku2 scanned on the order, of no lot of Sku2.
            var lpn = "RF" + kit;
            // Ten serial rows of Sku2 are seeded on the pallet, with the order id as RECEIPT_ID.
            // Each fresh key serves as both guid and serial number.
            for (var i = 0; i < 10; i++)
                InboundData.Exec("INSERT INTO inv_serial (SERIAL_GUID, SERIAL_NO, OWNER_ID, SKU_ID, LPN_ID, RECEIPT_ID, WH_ID) VALUES (@g, @g, @o, @s2, @lpn, @id, @wh)",
                    new { g = InboundData.Key("SG"), o = goods.Owner, s2 = goods.Sku2, lpn, id, wh = InboundData.Warehouse });

            // Ten of Sku2 are received on the seeded pallet with the IsChenkLot flag set, which is
            // enough Sku2 for all 5 kits at 2 each.
            await InboundData.Post(host.Client, "DisassemblyService/ExeDisassemblyOrder", new { disassemblyId = id, receiveds = new[] { new { SKU_ID = goods.Sku2, DISASSEMBLY_QTY = 10m, LPN_ID = lpn } }, IsChenkLot = true });

            // Each pick line gives two of Sku2 a kit, no more.
            var lines = InboundData.Rows("SELECT p.PICKED_QTY, SUM(d.DISASSEMBLY_QTY) AS QTY FROM disassembly_pick_detail p JOIN disassembly_detail d ON d.DISASSEMBLY_PICK_ID = p.DISASSEMBLY_PICK_ID WHERE p.DISASSEMBLY_ID = @id GROUP BY p.DISASSEMBLY_PICK_ID, p.PICKED_QTY ORDER BY p.DISASSEMBLY_PICK_ID", new { id });
            Assert.Equal(10m, lines.Sum(l => StockData.Dec(l["QTY"])));
            // Each line's share must be 2 × its kits. For pallets of 2, 2 and 1 that gives 4, 4
            // and 2 of Sku2, summing to the 10 received.
            Assert.All(lines, l => Assert.Equal(2 * StockData.Dec(l["PICKED_QTY"]), StockData.Dec(l["QTY"])));
        }

        [Fact]
        public async Task V3_the_rf_form_without_lot_checking_spreads_a_component_over_three_kit_picks_each_by_what_it_holds()
        {
            // Same setup as the lot-checking test, but the scan gives no pallet and no IsChenkLot
            // flag.
            var goods = InboundData.NewGoodsOfTwo();
            var kit = "K" + goods.Sku.Substring(1);
            InboundData.Exec("INSERT INTO sku (OWNER_ID, SKU_ID, SKU_NAME, PACK_ID, LOT_TEMPLATE_ID, WH_ID, IS_ACTIVE) SELECT OWNER_ID, @k, @k, PACK_ID, LOT_TEMPLATE_ID, WH_ID, 'Y' FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s;"
                             + "INSERT INTO bom (BOM_ID, OWNER_ID, SKU_ID, IS_ACTIVE) VALUES (@k, @o, @k, 'Y');"
                             + "INSERT INTO bom_detail (BOM_ID, COMPONENT_SKU_ID, COMPONENT_SKU_NAME, BOM_QTY, LINE_ID) VALUES (@k, @s, @s, 1, 1), (@k, @s2, @s2, 2, 2)",
                new { k = kit, o = goods.Owner, s = goods.Sku, s2 = goods.Sku2 });
            InboundData.PutawayRule(goods, kit);
            // Five kits on three pallets (2, 2 and 1), so the order of five is picked in three pick lines.
            await InboundData.PutAwayStock(host.Client, goods, (kit, 5m));
            InboundData.NumberRule("DISASSEMBLY_ORDER", "DS");
            InboundData.NumberRule("DISASSEMBLY_PICK_DETAIL", "DP");
            await InboundData.SysCodes(host.Client, "DisassemblyStatus", 10, 30, 50, 70, 90, 150, 160);
            var id = (string)await InboundData.Post(host.Client, "DisassemblyService/AddDisassemblyOrder", new
            {
                dto = new { OWNER_ID = goods.Owner, SKU_ID = kit, DISASSEMBLY_QTY = 5m, DISASSEMBLY_MODE = "Standard", DISASSEMBLY_LOC = goods.Dock },
                param = new { IsSaveBomDetail = true }
            });
            Assert.All((JArray)await InboundData.Post(host.Client, "DisassemblyService/AutoAllocate", new { disassemblyId = id }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            await InboundData.Post(host.Client, "DisassemblyService/DisassemblyConfirmPick", new { disassemblyIds = new[] { id } });

            // A single row of 10 of Sku2 is received, with no LPN_ID and without the lot flag.
            await InboundData.Post(host.Client, "DisassemblyService/ExeDisassemblyOrder", new { disassemblyId = id, receiveds = new[] { new { SKU_ID = goods.Sku2, DISASSEMBLY_QTY = 10m } } });

            // Each of the three pick lines gives two of Sku2 a kit, no more.
            var lines = InboundData.Rows("SELECT p.PICKED_QTY + p.DISASSEMBLED_QTY AS KITS, SUM(d.DISASSEMBLY_QTY) AS QTY FROM disassembly_pick_detail p JOIN disassembly_detail d ON d.DISASSEMBLY_PICK_ID = p.DISASSEMBLY_PICK_ID WHERE p.DISASSEMBLY_ID = @id GROUP BY p.DISASSEMBLY_PICK_ID, p.PICKED_QTY, p.DISASSEMBLED_QTY", new { id });
            // The inner join keeps only pick lines that received detail rows, so a count of 3
            // means every pick line got a share.
            Assert.Equal(3, lines.Count);
            // Each line's share is 2 × its kits, for example 2 kits → 4 of Sku2 and 1 kit → 2.
            Assert.All(lines, l => Assert.Equal(2 * StockData.Dec(l["KITS"]), StockData.Dec(l["QTY"])));
        }
    }
}
