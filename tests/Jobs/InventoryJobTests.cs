/*
 * Drives the warehouse's inventory jobs end to end over HTTP through the shared host fixture's
 * client, then checks each outcome by reading the database directly. Each test seeds its own
 * goods, stock lines, number rules and status codes, posts to one or more service endpoints, and
 * asserts on rows filtered by the owner, order or count id it created, so rows left by other tests
 * do not match. OtransferGoods builds the common setup for the ownership transfer tests and
 * returns an order builder, and Moved reads what reached the new owner at the dock. Most tests
 * seed, call and verify in that order, and many also check that a second, invalid call is refused
 * and changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.InboundData;
using static SCM.WMS7.Tests.Jobs.StockData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// The inventory jobs (JOBS.md part 4) over HTTP, on a run-unique owner, SKU and location; each test
    /// reads the job's effect back from the warehouse database.
    /// </summary>
    [Collection("host")]
    public class InventoryJobTests
    {
        /// <summary>
        /// Shared fixture of the "host" collection, whose Client carries every request here; xUnit
        /// runs the tests of one collection one at a time rather than in parallel.
        /// </summary>
        private readonly HostFixture host;

        /// <summary>
        /// xUnit passes the collection fixture to this constructor; the same instance serves every
        /// test in the collection.
        /// </summary>
        public InventoryJobTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Reads two stock lines back through the paged stock query, then checks that the
        /// allocation lookup finds the one move-pick order that commits part of the first line.
        /// </summary>
        [Fact]
        public async Task N1_stock_query_answers_each_stock_line_and_lists_the_orders_a_line_is_committed_to()
        {
            // The two lines hold 10 and 6 on separate LPNs, and the query sorts by INV_QTY
            // descending, so the 10 line comes first; the ordered asserts below depend on this.
            var goods = NewGoods();
            SkuRule(goods);
            var lpn = Key("LPN");
            var lot = NewStock(goods, 10, lpn);
            var otherLpn = Key("LPN");
            var otherLot = NewStock(goods, 6, otherLpn);

            // The only filter is the owner, so the page of 10 holds exactly the two lines seeded
            // above.
            var lines = (JArray)await Post(host.Client, "InventoryQueryService/SearchVInvLotLocLpnQuery", new
            {
                QueryModel = new { Items = new[] { new { Field = "OWNER_ID", Method = "Equal", Value = goods.Owner } } },
                PageInfo = new { CurrentPage = 1, PageSize = 10, SortField = "INV_QTY", SortDirection = "DESC" }
            });

            Assert.Equal(new[] { lot, otherLot }, lines.Select(l => (string)l["LOT"]));
            Assert.Equal(new[] { lpn, otherLpn }, lines.Select(l => (string)l["LPN_ID"]));
            Assert.Equal(new[] { 10m, 6m }, lines.Select(l => (decimal)l["INV_QTY"]));
            // The test expects each line's SKU_NAME to equal the goods' SKU id.
            Assert.All(lines, l => Assert.Equal(goods.Sku, (string)l["SKU_NAME"]));
            var moveId = Key("MV");
            // Writes a move-pick detail straight into the table, committing 4 of the first LPN's
            // lot to the move order moveId. CASE_ID '*' matches the caseid "*" sent in the lookup
            // below.
            Exec("INSERT INTO inv_move_pick_detail (GUID, LINE_ID, MOVE_ID, MOVE_QTY, MOVE_STATUS_SC, QTY, LOC, LPN_ID, CASE_ID, LOT, OWNER_ID, SKU_ID) VALUES (@id, 1, @moveId, 4, 10, 4, @loc, @lpn, '*', @lot, @o, @s)",
                new { id = Guid.NewGuid().ToString("N"), moveId, loc = goods.Loc, lpn, lot, o = goods.Owner, s = goods.Sku });
            // The lookup is keyed by location, LPN, case and lot, so only the first line's
            // move-pick row matches. "serachtype" is sent spelled as shown. The single answer
            // carries the move id as ID and the committed 4 as QTY.
            var orders = (JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/GetInvQueryInfo",
                new { loc = goods.Loc, lpnid = lpn, caseid = "*", lotid = lot, serachtype = "Allocation" });
            var order = Assert.Single(orders);
            Assert.Equal(moveId, (string)order["ID"]);
            Assert.Equal(4m, (decimal)order["QTY"]);
        }

        /// <summary>
        /// Goods of two SKUs with stock 10 and 8 on their location, a second owner of the same SKUs, the ownership transfer's
        /// number rule and step codes, and its order of qty and otherQty (lines of the two stock lines to the new owner's dock).
        /// </summary>
        private async Task<(Goods from, Goods to, string lot, string lpn, string otherLot, string otherLpn, Func<decimal, decimal, object> order)> OtransferGoods()
        {
            // Ownership transfer orders are numbered through this rule with the prefix OT. The
            // status codes are registered with SEQ_NO equal to the code, so they sort in numeric
            // order, and TransferStatus gets the same four codes.
            NumberRule("INV_OTRANSFER", "OT");
            foreach (var code in new[] { 10, 20, 60, 150 })
                await Post(host.Client, "SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "OTransferStatus", SYS_CODE = code.ToString(), SEQ_NO = code, IS_ACTIVE = "Y" });
            await SysCodes(host.Client, "TransferStatus", 10, 20, 60, 150);
            // The old owner has two SKUs, Sku and Sku2. The new owner's goods are used only for
            // their owner id.
            var from = NewGoodsOfTwo();
            var to = NewGoods();
            // Copies every SKU master row of the old owner to the new owner with the same SKU_ID,
            // name and pack and with weights set to 0, so the TO_SKU_ID on each transfer line
            // names a SKU the new owner has.
            Exec("INSERT INTO sku (OWNER_ID, SKU_ID, SKU_NAME, PACK_ID, WH_ID, IS_ACTIVE, GROSS_WEIGHT, NET_WEIGHT, SKU_UDF3, SKU_UDF9, STD_GROSS_WGT, STD_NET_WGT, TARE_WGT, TARE_WGT_UOM)"
                 + " SELECT @to, SKU_ID, SKU_NAME, PACK_ID, WH_ID, 'Y', 0, 0, 0, 0, 0, 0, 0, 0 FROM sku WHERE OWNER_ID = @o", new { to = to.Owner, o = from.Owner });
            var (lpn, otherLpn) = (Key("LPN"), Key("LPN"));
            // Stock of 10 of Sku sits on lpn. A Goods copy whose Sku is the second SKU puts 8 of
            // Sku2 on otherLpn at the same location.
            var lot = NewStock(from, 10, lpn);
            var otherLot = NewStock(new Goods { Owner = from.Owner, Sku = from.Sku2, Pack = from.Pack, Loc = from.Loc }, 8, otherLpn);
            // One transfer line moves qty of one stock line to the new owner at the old owner's
            // dock. It keeps the SKU and pack, and TO_OTRANSFER_QTY equals OTRANSFER_QTY, so no
            // unit conversion is involved.
            object Line(string sku, string l, string p, decimal qty) => new
            {
                OWNER_ID = from.Owner, SKU_OWNER_ID = from.Owner, SKU_ID = sku, LOT = l, LOC = from.Loc, LPN_ID = p, CASE_ID = "*", OTRANSFER_QTY = qty, PACK_ID = from.Pack,
                TO_OWNER_ID = to.Owner, TO_SKU_OWNER_ID = to.Owner, TO_SKU_ID = sku, TO_OTRANSFER_QTY = qty, TO_PACK_ID = from.Pack, TO_LOC = from.Dock
            };
            // The line order is fixed: the Sku line with qty first, then the Sku2 line with
            // otherQty. For example, Order(4, 3) moves 4 of the 10 and 3 of the 8. Tests that read
            // detail rows by LINE_ID rely on this order.
            object Order(decimal qty, decimal otherQty) => new { OWNER_ID = from.Owner, SKU_OWNER_ID = from.Owner, TO_OWNER_ID = to.Owner, TO_SKU_OWNER_ID = to.Owner, detailList = new[] { Line(from.Sku, lot, lpn, qty), Line(from.Sku2, otherLot, otherLpn, otherQty) } };
            // Returns the builder as a delegate so each test picks its own quantities. Lots and
            // LPNs are returned so tests can read the source stock lines back.
            return (from, to, lot, lpn, otherLot, otherLpn, Order);
        }

        /// <summary>The new owner's stock at the dock (SKU, quantity), largest first.</summary>
        private static List<(string, decimal)> Moved(Goods from, Goods to) =>
            Rows("SELECT SKU_ID, INV_QTY FROM inv_lot_loc_lpn_case WHERE OWNER_ID = @to AND LOC = @dock ORDER BY INV_QTY DESC", new { to = to.Owner, dock = from.Dock }).Select(m => ((string)m["SKU_ID"], Dec(m["INV_QTY"]))).ToList();

        /// <summary>
        /// Runs the three-step path (create, allocate, confirm), then tries to retarget the
        /// confirmed order through SaveInvOtransfer and checks that the target owner stays as it
        /// was.
        /// </summary>
        [Fact]
        public async Task N4_an_ownership_transfer_of_two_lines_is_allocated_and_confirmed_into_the_new_owners_stock_and_a_confirmed_one_is_not_edited()
        {
            var (from, to, lot, lpn, otherLot, otherLpn, order) = await OtransferGoods();

            // Create answers with the new OTRANSFER_ID as a plain string.
            var id = (string)await Post(host.Client, "InvOtransferAppService/Create", new { data = order(4, 3) });
            // Assert.All also passes on an empty result list, so the allocated quantities checked
            // next are what prove the allocation ran.
            Assert.All(await Post(host.Client, "InvOtransferAppService/AutoAllocateAsPossible", new { otransferId = id }), r => Assert.Equal("Y", (string)r["IS_OK"]));
            // The source stock lines show the order's 4 and 3 as allocated out of 10 and 8.
            Assert.Equal(4m, Dec(Line(lot, from.Loc, lpn)["ALLOCATED_QTY"]));
            Assert.Equal(3m, Dec(Line(otherLot, from.Loc, otherLpn)["ALLOCATED_QTY"]));
            Assert.All(await Post(host.Client, "InvOtransferAppService/AutoConfirmAsPossible", new { otransferId = id }), r => Assert.Equal("Y", (string)r["IS_OK"]));

            // After confirmation the header is at status 60, and every detail line below is at 60
            // as well.
            Assert.Equal(60, Convert.ToInt32(Scalar("SELECT OTRANSFER_STATUS_SC FROM inv_otransfer WHERE OTRANSFER_ID = @id", new { id })));
            var lines = Rows("SELECT SKU_ID, OTRANSFER_CONFIRM_QTY, OTRANSFER_STATUS_SC FROM inv_otransfer_detail WHERE OTRANSFER_ID = @id ORDER BY LINE_ID", new { id });
            Assert.Equal(new[] { from.Sku, from.Sku2 }, lines.Select(l => (string)l["SKU_ID"]));
            Assert.Equal(new[] { 4m, 3m }, lines.Select(l => Dec(l["OTRANSFER_CONFIRM_QTY"])));
            Assert.All(lines, l => Assert.Equal(60, Convert.ToInt32(l["OTRANSFER_STATUS_SC"])));
            // The old owner keeps 10 - 4 = 6 and 8 - 3 = 5 on the source lines.
            Assert.Equal(new[] { 6m, 5m }, new[] { Line(lot, from.Loc, lpn), Line(otherLot, from.Loc, otherLpn) }.Select(l => Dec(l["INV_QTY"])));
            // Moved sorts by quantity descending, so (Sku, 4) comes before (Sku2, 3).
            Assert.Equal(new[] { (from.Sku, 4m), (from.Sku2, 3m) }, Moved(from, to));

            // This tries to point the confirmed order's target owner back at the old owner. The
            // answer is expected to begin with the order id and a comma, and the TO_OWNER_ID check
            // that follows shows nothing was saved.
            var refused = (string)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/SaveInvOtransfer",
                new { InvModelDto = new { OTRANSFER_ID = id, OWNER_ID = from.Owner, TO_OWNER_ID = from.Owner } });
            Assert.StartsWith(id + ",", refused);
            Assert.Equal(to.Owner, Scalar("SELECT TO_OWNER_ID FROM inv_otransfer WHERE OTRANSFER_ID = @id", new { id }));
        }

        /// <summary>
        /// OneKeyConfirm creates the order and confirms it in one call (its steps, lines and picks read as it made them);
        /// one over the stock on each line is refused and leaves no order behind.
        /// </summary>
        [Fact]
        public async Task N4_a_one_key_ownership_transfer_is_created_and_confirmed_at_once_and_one_over_the_stock_leaves_no_order()
        {
            // Each call to OtransferGoods seeds a new owner, so the owner filter below sees only
            // this test's orders.
            var (from, to, lot, lpn, otherLot, otherLpn, order) = await OtransferGoods();

            // OneKeyConfirm does not return the id that is used here, so the order is found
            // afterwards by owner and by status 60.
            await Post(host.Client, "InvOtransferAppService/OneKeyConfirm", new { invOtransferDto = order(4, 3) });

            // Assert.Single also proves the one-key call made exactly one confirmed order.
            var id = (string)Assert.Single(Rows("SELECT OTRANSFER_ID, OTRANSFER_STATUS_SC FROM inv_otransfer WHERE OWNER_ID = @o AND OTRANSFER_STATUS_SC = 60", new { o = from.Owner }))["OTRANSFER_ID"];
            Assert.Equal(new[] { 4m, 3m }, Rows("SELECT OTRANSFER_CONFIRM_QTY FROM inv_otransfer_detail WHERE OTRANSFER_ID = @id ORDER BY LINE_ID", new { id }).Select(l => Dec(l["OTRANSFER_CONFIRM_QTY"])));
            Assert.Equal(new[] { 6m, 5m }, new[] { Line(lot, from.Loc, lpn), Line(otherLot, from.Loc, otherLpn) }.Select(l => Dec(l["INV_QTY"])));
            Assert.Equal(new[] { (from.Sku, 4m), (from.Sku2, 3m) }, Moved(from, to));

            // After the first transfer the source lines hold 6 and 5, so asking 40 on each is over
            // the stock. TryPost reports the failure through ok instead of throwing.
            Assert.False((await TryPost(host.Client, "InvOtransferAppService/OneKeyConfirm", new { invOtransferDto = order(40, 40) })).ok);
            // Only the first order remains for the owner, so the refused call left no order
            // behind, and the first line's stock is still 6.
            Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM inv_otransfer WHERE OWNER_ID = @o", new { o = from.Owner })));
            Assert.Equal(6m, Dec(Line(lot, from.Loc, lpn)["INV_QTY"]));
        }

        /// <summary>
        /// Saves an adjustment of two stock lines with differences -3 and +2, checks the stored
        /// header and lines, then confirms both lines into the stock.
        /// </summary>
        [Fact]
        public async Task N6_an_adjustment_of_two_stock_lines_is_saved_with_its_lines_and_confirmed_into_the_stock()
        {
            // The adjustment is numbered through INV_ADJ; INV_TRANS gets a rule too because
            // confirmation may need a number from it. AdjStatus is given the codes 10 and 60.
            NumberRule("INV_ADJ", "AJ");
            NumberRule("INV_TRANS", "TR");
            await SysCodes(host.Client, "AdjStatus", 10, 60);
            var goods = NewGoods();
            var (lpn, otherLpn) = (Key("LPN"), Key("LPN"));
            var lot = NewStock(goods, 10, lpn);
            var otherLot = NewStock(goods, 6, otherLpn);
            // Each adjustment line names one stock line by lot and LPN and carries only a
            // difference, DIFF_QTY.
            object Line(string l, string p, decimal diff) => new { OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = goods.Sku, LOT = l, LOC = goods.Loc, LPN_ID = p, CASE_ID = "*", DIFF_QTY = diff, PACK_ID = goods.Pack };

            // Takes 3 off the 10 line and adds 2 to the 6 line, with reason LOSS.
            await Post(host.Client, "SCM.WMS7.Service.InvInfoService/SaveInvAdjOrder", new { invAdjDTO = new { OWNER_ID = goods.Owner, ADJ_REASON_SC = "LOSS", InvAdjDetailList = new[] { Line(lot, lpn, -3), Line(otherLot, otherLpn, 2) } } });

            // A single inv_adj row for the fresh owner proves one header was saved. Its
            // SKU_OWNER_ID is filled from OWNER_ID, and its status is 10 before confirmation.
            var adjustment = Assert.Single(Rows("SELECT ADJ_ID, SKU_OWNER_ID, ADJ_STATUS_SC FROM inv_adj WHERE OWNER_ID = @o", new { o = goods.Owner }));
            Assert.Equal(goods.Owner, adjustment["SKU_OWNER_ID"]);
            Assert.Equal(10, Convert.ToInt32(adjustment["ADJ_STATUS_SC"]));
            var adjId = (string)adjustment["ADJ_ID"];
            var lines = Rows("SELECT LINE_ID, LPN_ID, LOT, INV_QTY, ADJ_QTY FROM inv_adj_detail WHERE ADJ_ID = @adjId ORDER BY LINE_ID", new { adjId });
            Assert.Equal(new[] { 1m, 2m }, lines.Select(l => Convert.ToDecimal(l["LINE_ID"])));
            Assert.Equal(new[] { lpn, otherLpn }, lines.Select(l => l["LPN_ID"]));
            // ADJ_QTY holds the quantity after the difference: 10 - 3 = 7 and 6 + 2 = 8.
            Assert.Equal(new[] { 7m, 8m }, lines.Select(l => Convert.ToDecimal(l["ADJ_QTY"])));

            // lineIds is a comma-separated list that matches the LINE_IDs 1 and 2 checked above.
            var confirmed = (JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/ConfirmInvAdjDetail", new { adjId, lineIds = "1,2" });

            // Each result must be IS_OK "Y"; ERROR_MSG becomes the failure message, so a refused
            // line shows the service's reason.
            Assert.All(confirmed, r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            // The stock is read by LPN alone, which works because each LPN holds one stock line
            // here. The new quantities equal the ADJ_QTY values 7 and 8.
            Assert.Equal(new[] { 7m, 8m }, new[] { lpn, otherLpn }.Select(p => Convert.ToDecimal(Scalar("SELECT INV_QTY FROM inv_lot_loc_lpn_case WHERE LPN_ID = @p", new { p }))));
        }

        /// <summary>
        /// Creates a blind count under a one-field rule, generates the first-count lines, records
        /// one line counted one short, and confirms the count, which posts that difference as an
        /// adjustment.
        /// </summary>
        [Fact]
        public async Task N7_a_stock_count_under_its_rule_counts_each_stock_line_and_posts_its_difference_as_an_adjustment()
        {
            // Counts are numbered through INV_COUNT. The status codes registered here include 15
            // and 60, which this test reads back.
            NumberRule("INV_COUNT", "CT");
            await SysCodes(host.Client, "InvCountStatus", 10, 15, 20, 30, 55, 60, 150);
            var goods = NewGoods();
            SkuRule(goods);
            var (lpn, otherLpn) = (Key("LPN"), Key("LPN"));
            NewStock(goods, 10, lpn);
            NewStock(goods, 6, otherLpn);
            var rule = Key("CR");
            // A Blind rule with a single detail field, LPN_ID, tracked in both the first count and
            // the recount, so the count gets one line for each LPN.
            Exec("INSERT INTO inv_count_rule (INVCOUNT_RULE_ID, INV_COUNT_MODE_SC, IS_ACTIVE, WH_ID) VALUES (@rule, 'Blind', 'Y', @wh)", new { rule, wh = Warehouse });
            Exec("INSERT INTO inv_count_rule_detail (INVCOUNT_RULE_ID, SEQ_NO, FIELD_ID, IS_FST_COUNT_TRACKING, IS_REC_COUNT_TRACKING, WH_ID) VALUES (@rule, 1, 'LPN_ID', 'Y', 'Y', @wh)", new { rule, wh = Warehouse });

            // An empty constraintList together with isUsingAllRule sends the whole rule; the call
            // answers with the new count id.
            var countId = (string)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/CreateInvCount", new
            {
                invCountDTO = new { OWNER_ID = goods.Owner, INVCOUNT_RULE_ID = rule, INVCOUNT_TYPE_SC = "PhysicalCount", INVCOUNT_PATTERN_SC = "10" },
                constraintList = new object[0],
                isUsingAllRule = true
            });
            // The count takes its mode, Blind, from the rule, and its pattern "10" from the
            // request.
            var count = Assert.Single(Rows("SELECT OWNER_ID, INVCOUNT_STATUS_SC, INVCOUNT_MODE_SC, INVCOUNT_PATTERN_SC FROM inv_count WHERE INVCOUNT_ID = @countId", new { countId }));
            Assert.Equal(goods.Owner, count["OWNER_ID"]);
            Assert.Equal("Blind", count["INVCOUNT_MODE_SC"]);
            Assert.Equal("10", count["INVCOUNT_PATTERN_SC"]);

            // Generating the first count makes one FST line for each stock line and moves the
            // count to status 15.
            await Post(host.Client, "InvCountAppService/GenFirstCountDetail", new { invCountId = countId });

            // Sorting by INV_QTY descending puts the 10 line first and the 6 line second.
            var lines = Rows("SELECT SKU_ID, LOC, LPN_ID, INV_QTY, INVCOUNT_DETAIL_TYPE FROM inv_count_detail WHERE INVCOUNT_ID = @countId ORDER BY INV_QTY DESC", new { countId });
            Assert.Equal(new[] { lpn, otherLpn }, lines.Select(l => l["LPN_ID"]));
            Assert.Equal(new[] { 10m, 6m }, lines.Select(l => Convert.ToDecimal(l["INV_QTY"])));
            Assert.All(lines, l => Assert.Equal(goods.Loc, l["LOC"]));
            Assert.All(lines, l => Assert.Equal("FST", l["INVCOUNT_DETAIL_TYPE"]));
            Assert.Equal(15, Convert.ToInt32(Scalar("SELECT INVCOUNT_STATUS_SC FROM inv_count WHERE INVCOUNT_ID = @countId", new { countId })));

            // One short on the first LPN: the count posts the difference as an adjustment when it is confirmed.
            NumberRule("INV_ADJ", "AJ");
            await SysCodes(host.Client, "AdjStatus", 10, 60);
            // The line at index 0 (10 on the book) is entered as counted 9, and the 6 line as 6.
            var counted = Rows("SELECT LINE_ID, SKU_ID, LOC, LPN_ID, INV_QTY FROM inv_count_detail WHERE INVCOUNT_ID = @countId ORDER BY INV_QTY DESC", new { countId })
                .Select((l, i) => new { INVCOUNT_ID = countId, LINE_ID = l["LINE_ID"], SKU_ID = l["SKU_ID"], LOC = l["LOC"], LPN_ID = l["LPN_ID"], OWNER_ID = goods.Owner, COUNT_QTY = Convert.ToDecimal(l["INV_QTY"]) - (i == 0 ? 1 : 0) });
            await Post(host.Client, "SCM.WMS7.Service.InvInfoService/SaveInvCountDetails", new { invCountId = countId, type = "FST", detailDtos = counted });
            // Saving the first count gives differences of 9 - 10 = -1 and 6 - 6 = 0.
            Assert.Equal(new[] { -1m, 0m }, Rows("SELECT DIFF_QTY FROM inv_count_detail WHERE INVCOUNT_ID = @countId ORDER BY INV_QTY DESC", new { countId }).Select(l => Convert.ToDecimal(l["DIFF_QTY"])));

            await Post(host.Client, "InvCountService/InvCountConfirm", new { invCountId = countId });

            Assert.Equal(60, Convert.ToInt32(Scalar("SELECT INVCOUNT_STATUS_SC FROM inv_count WHERE INVCOUNT_ID = @countId", new { countId })));
            // The adjustment is found through its INV_COUNT_ID. Only the short line yields a
            // detail, so the zero-difference line makes none, and ADJ_QTY is 10 - 1 = 9.
            var adjustment = Assert.Single(Rows("SELECT d.LPN_ID, d.INV_QTY, d.ADJ_QTY, d.DIFF_QTY FROM inv_adj a JOIN inv_adj_detail d ON d.ADJ_ID = a.ADJ_ID WHERE a.INV_COUNT_ID = @countId", new { countId }));
            Assert.Equal(lpn, adjustment["LPN_ID"]);
            Assert.Equal(9m, Convert.ToDecimal(adjustment["ADJ_QTY"]));
            Assert.Equal(-1m, Convert.ToDecimal(adjustment["DIFF_QTY"]));
        }

        /// <summary>
        /// Takes a count with one short line through confirmation, runs the job that marks counts
        /// with no difference, and checks that this count stays unmarked and that its short line
        /// appears in the feedback.
        /// </summary>
        [Fact]
        public async Task N7_a_confirmed_count_with_one_of_two_lines_short_is_not_marked_as_without_difference_and_its_short_line_is_fed_back()
        {
            NumberRule("INV_COUNT", "CT");
            NumberRule("INV_ADJ", "AJ");
            await SysCodes(host.Client, "InvCountStatus", 10, 15, 20, 30, 55, 60, 150);
            await SysCodes(host.Client, "AdjStatus", 10, 60);
            var goods = NewGoods();
            SkuRule(goods);
            var (lpn, otherLpn) = (Key("LPN"), Key("LPN"));
            NewStock(goods, 10, lpn);
            NewStock(goods, 6, otherLpn);
            var rule = Key("CR");
            Exec("INSERT INTO inv_count_rule (INVCOUNT_RULE_ID, INV_COUNT_MODE_SC, IS_ACTIVE, WH_ID) VALUES (@rule, 'Blind', 'Y', @wh)", new { rule, wh = Warehouse });
            Exec("INSERT INTO inv_count_rule_detail (INVCOUNT_RULE_ID, SEQ_NO, FIELD_ID, IS_FST_COUNT_TRACKING, IS_REC_COUNT_TRACKING, WH_ID) VALUES (@rule, 1, 'LPN_ID', 'Y', 'Y', @wh)", new { rule, wh = Warehouse });
            var countId = (string)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/CreateInvCount", new
            {
                invCountDTO = new { OWNER_ID = goods.Owner, INVCOUNT_RULE_ID = rule, INVCOUNT_TYPE_SC = "PhysicalCount", INVCOUNT_PATTERN_SC = "10" },
                constraintList = new object[0],
                isUsingAllRule = true
            });
            await Post(host.Client, "InvCountAppService/GenFirstCountDetail", new { invCountId = countId });
            // The first LPN is counted one short, the other in full.
            var counted = Rows("SELECT LINE_ID, SKU_ID, LOC, LPN_ID, INV_QTY FROM inv_count_detail WHERE INVCOUNT_ID = @countId ORDER BY INV_QTY DESC", new { countId })
                .Select((l, i) => new { INVCOUNT_ID = countId, LINE_ID = l["LINE_ID"], SKU_ID = l["SKU_ID"], LOC = l["LOC"], LPN_ID = l["LPN_ID"], OWNER_ID = goods.Owner, COUNT_QTY = Convert.ToDecimal(l["INV_QTY"]) - (i == 0 ? 1 : 0) });
            await Post(host.Client, "SCM.WMS7.Service.InvInfoService/SaveInvCountDetails", new { invCountId = countId, type = "FST", detailDtos = counted });
            await Post(host.Client, "InvCountService/InvCountConfirm", new { invCountId = countId });

            // The job takes an empty body and goes over every count; this test checks only its
            // effect on this count.
            await Post(host.Client, "BaseInfoService/UpdateInvCountNoFeedBack", new { });

            // IFNULL reads a missing IS_EDI_SYNC_FLG as "N", so the count must stay at 60 and stay
            // unflagged whether the job leaves the column null or writes "N".
            Assert.Equal((60, "N"), Rows("SELECT INVCOUNT_STATUS_SC, IFNULL(IS_EDI_SYNC_FLG, 'N') AS FLG FROM inv_count WHERE INVCOUNT_ID = @countId", new { countId })
                .Select(c => (Convert.ToInt32(c["INVCOUNT_STATUS_SC"]), (string)c["FLG"])).Single());
            // A page size of 100000 puts all feedback in one page, including counts from other
            // tests, and the count is then picked out by its id.
            var fedBack = ((JArray)await Post(host.Client, "BaseInfoService/SearchInvCountFeedback", new { page = new { CurrentPage = 1, PageSize = 100000 } }))
                .Single(f => (string)f["invCount"]["INVCOUNT_ID"] == countId);
            // Only the short line is fed back: its LPN and a difference of -1. The line counted in
            // full is left out.
            Assert.Equal((lpn, -1m), ((string)Assert.Single((JArray)fedBack["invCountDetail"])["LPN_ID"], (decimal)fedBack["invCountDetail"][0]["DIFF_QTY"]));
        }

        /// <summary>
        /// A recount (GenSecondCountDetailNew) of a count whose short-counted pallet's id holds a quote makes that pallet's
        /// recount line from its book stock, and the count is released for recounting.
        /// </summary>
        [Fact]
        public async Task N7_a_recount_of_a_short_counted_pallet_whose_id_holds_a_quote_makes_its_recount_line_from_the_book_stock()
        {
            // The status set here adds 25, 40, 50 and 70; the recount is expected to move the
            // count to 25.
            NumberRule("INV_COUNT", "CT");
            await SysCodes(host.Client, "InvCountStatus", 10, 15, 25, 30, 40, 50, 60, 70, 150);
            var goods = NewGoods();
            SkuRule(goods);
            // The first LPN id ends in a single quote followed by A, so the recount must carry an
            // id with a quote in it.
            var (lpn, otherLpn) = (Key("LPN") + "'A", Key("LPN"));
            NewStock(goods, 10, lpn);
            NewStock(goods, 6, otherLpn);
            var rule = Key("CR");
            // The rule and the count both have IS_REC_COUNT "Y", so a recount is allowed.
            Exec("INSERT INTO inv_count_rule (INVCOUNT_RULE_ID, INV_COUNT_MODE_SC, IS_ACTIVE, IS_REC_COUNT, WH_ID) VALUES (@rule, 'Blind', 'Y', 'Y', @wh)", new { rule, wh = Warehouse });
            Exec("INSERT INTO inv_count_rule_detail (INVCOUNT_RULE_ID, SEQ_NO, FIELD_ID, IS_FST_COUNT_TRACKING, IS_REC_COUNT_TRACKING, WH_ID) VALUES (@rule, 1, 'LPN_ID', 'Y', 'Y', @wh)", new { rule, wh = Warehouse });
            var countId = (string)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/CreateInvCount", new
            {
                invCountDTO = new { OWNER_ID = goods.Owner, INVCOUNT_RULE_ID = rule, INVCOUNT_TYPE_SC = "PhysicalCount", INVCOUNT_PATTERN_SC = "10", IS_REC_COUNT = "Y" },
                constraintList = new object[0],
                isUsingAllRule = true
            });
            await Post(host.Client, "InvCountAppService/GenFirstCountDetail", new { invCountId = countId });
            // The pallet whose id holds the quote is counted one short, the other in full.
            var counted = Rows("SELECT LINE_ID, SKU_ID, LOC, LPN_ID, INV_QTY FROM inv_count_detail WHERE INVCOUNT_ID = @countId", new { countId })
                .Select(l => new { INVCOUNT_ID = countId, LINE_ID = l["LINE_ID"], SKU_ID = l["SKU_ID"], LOC = l["LOC"], LPN_ID = l["LPN_ID"], OWNER_ID = goods.Owner, COUNT_QTY = Convert.ToDecimal(l["INV_QTY"]) - ((string)l["LPN_ID"] == lpn ? 1 : 0) });
            await Post(host.Client, "SCM.WMS7.Service.InvInfoService/SaveInvCountDetails", new { invCountId = countId, type = "FST", detailDtos = counted });

            // Makes the recount lines from the saved first count.
            await Post(host.Client, "SCM.WMS7.Service.InvInfoService/GenSecondCountDetailNew", new { invCountId = countId });

            // Only the short pallet gets a REC line, and its INV_QTY is the book stock 10, not the
            // counted 9. The count is then at 25.
            var recount = Assert.Single(Rows("SELECT LPN_ID, INV_QTY FROM inv_count_detail WHERE INVCOUNT_ID = @countId AND INVCOUNT_DETAIL_TYPE = 'REC'", new { countId }));
            Assert.Equal((lpn, 10m), ((string)recount["LPN_ID"], Convert.ToDecimal(recount["INV_QTY"])));
            Assert.Equal(25, Convert.ToInt32(Scalar("SELECT INVCOUNT_STATUS_SC FROM inv_count WHERE INVCOUNT_ID = @countId", new { countId })));
        }

        /// <summary>
        /// The count card (InvInfoService.GetInvCardData) of an owner whose id holds a quote, asked for one SKU, lists that
        /// SKU's stock on its location as one line.
        /// </summary>
        [Fact]
        public async Task N7_the_count_card_of_an_owner_whose_id_holds_a_quote_lists_its_skus_stock_on_the_location_as_one_line()
        {
            // The owner id carries a quote, so the card query runs with a quote in its owner
            // filter.
            var goods = NewGoods("O'");
            NewStock(goods, 10, Key("LPN"));
            NewStock(goods, 6, Key("LPN"));

            // The card is filtered by SKU, sorted by LOC, and scoped by ownerid; "seachParameters"
            // is sent spelled as shown.
            var card = (JArray)await Post(host.Client, "InvInfoService/GetInvCardData", new
            {
                seachParameters = new { QueryModel = new { Items = new[] { new { Field = "SKU_ID", Method = "Equal", Value = goods.Sku } } }, PageInfo = new { SortField = "LOC" } },
                ownerid = goods.Owner
            });
            // The two stock lines of 10 and 6 on one location come back as one card line totalling
            // 16.
            var line = Assert.Single(card);
            Assert.Equal((goods.Owner, goods.Sku, goods.Loc, 16m), ((string)line["OWNER_ID"], (string)line["SKU_ID"], (string)line["LOC"], (decimal)line["INV_QTY"]));
        }

        /// <summary>
        /// The count card's detail (InvInfoService.GetInvCardDetailData) of an owner whose id holds a quote lists each of
        /// the two pallets of its SKU on the location.
        /// </summary>
        [Fact]
        public async Task N7_the_count_card_detail_of_an_owner_whose_id_holds_a_quote_lists_each_pallet_of_its_sku_on_the_location()
        {
            // Two pallets of the same SKU on one location, for an owner whose id holds a quote.
            var goods = NewGoods("O'");
            NewStock(goods, 10, Key("LPN"));
            NewStock(goods, 6, Key("LPN"));

            // The detail is scoped by owner, SKU and location and sorted by LPN_ID.
            var detail = (JArray)await Post(host.Client, "InvInfoService/GetInvCardDetailData", new
            {
                seachParameters = new { PageInfo = new { SortField = "LPN_ID" } },
                ownerid = goods.Owner,
                skuid = goods.Sku,
                loc = goods.Loc
            });
            // The LPN ids give no known order, so the quantities are sorted before they are
            // compared with 6 and 10.
            Assert.Equal(new[] { 6m, 10m }, detail.Select(d => (decimal)d["INV_QTY"]).OrderBy(q => q));
        }

        /// <summary>
        /// InvCompareAppService.Compare sets the warehouse stock, grouped as the compare set says (owner and SKU), beside the
        /// stock the ERP answered for the pull; a compare that ran is not run again.
        /// </summary>
        [Fact]
        public async Task N7_a_compare_sets_each_skus_warehouse_stock_beside_the_erps_and_is_run_once()
        {
            // Sku has two lines, 14 and 6, which group to 20; Sku2 has one line of 5.
            var goods = NewGoodsOfTwo();
            NewStock(goods, 14, Key("LPN"));
            NewStock(goods, 6, Key("LPN"));
            NewStock(new Goods { Owner = goods.Owner, Sku = goods.Sku2, Pack = goods.Pack, Loc = goods.Loc }, 5, Key("LPN"));
            // The ERP URL points to the /ERP/inventory route on the host's own base address. The
            // parameters ask for this owner and both SKUs. The field mapping keeps the names as
            // they are, and both sides are grouped by owner and SKU.
            await Post(host.Client, "InvCompareAppService/CreateCompareSet", new
            {
                editDTO = new
                {
                    ERP_REQUEST_URL = new Uri(host.Client.BaseAddress, "/ERP/inventory").ToString(),
                    ERP_REQUEST_PARAMETER = $"OWNER_ID={goods.Owner}&SKU_ID={goods.Sku},{goods.Sku2}",
                    ERP_FIELD_MAPPING = "{\"OWNER_ID\":\"OWNER_ID\",\"SKU_ID\":\"SKU_ID\",\"ERP_INV_QTY\":\"ERP_INV_QTY\"}",
                    ERP_GROUP_FIELD = "OWNER_ID,SKU_ID",
                    WMS_GROUP_FIELD = "OWNER_ID,SKU_ID"
                }
            });
            // Pulls the ERP answer into erp_inv_compare_erp_inv through the compare set saved
            // above.
            await Post(host.Client, "InvCompareAppService/PullERPInv", new { editDTO = new { } });

            // The compare takes an empty body; it works from the set and the ERP stock already
            // pulled.
            await Post(host.Client, "InvCompareAppService/Compare", new { });

            const string byOwner = " WHERE OWNER_ID = @o ORDER BY SKU_ID";
            // Both reads use the same owner filter and SKU_ID order, so the rows line up one to
            // one.
            var lines = Rows("SELECT SKU_ID, WMS_INV_QTY, ERP_INV_QTY FROM erp_inv_compare_detail" + byOwner, new { o = goods.Owner });
            // The WMS side is grouped as configured: 14 + 6 = 20 for Sku and 5 for Sku2.
            Assert.Equal(new[] { (goods.Sku, 20m), (goods.Sku2, 5m) }, lines.Select(l => ((string)l["SKU_ID"], Dec(l["WMS_INV_QTY"]))));
            // The ERP quantities are checked against what the pull stored rather than against
            // fixed numbers, so the test does not depend on the ERP route's values.
            Assert.Equal(Rows("SELECT ERP_INV_QTY FROM erp_inv_compare_erp_inv" + byOwner, new { o = goods.Owner }).Select(l => Dec(l["ERP_INV_QTY"])), lines.Select(l => Dec(l["ERP_INV_QTY"])));
            // A second compare is refused once the first has run.
            Assert.False((await TryPost(host.Client, "InvCompareAppService/Compare", new { })).ok);
        }

        /// <summary>
        /// Creates a replacement order from an empty body, checks that it starts at status 10 and
        /// can be edited there, then moves it to 20 directly in the table and checks that editing
        /// is refused.
        /// </summary>
        [Fact]
        public async Task N8_a_replacement_order_is_created_new_and_a_confirmed_one_is_not_edited()
        {
            // The replacement order is numbered through REPLACEMENT_ORDER with the prefix RP.
            NumberRule("REPLACEMENT_ORDER", "RP");

            var id = (string)await Post(host.Client, "ReplacementOrderService/Create", new { });

            Assert.Equal(10, Convert.ToInt32(Scalar("SELECT REPLACEMENT_ORDER_STATUS FROM replacement_order WHERE REPLACEMENT_ORDER_ID = @id", new { id })));
            await Post(host.Client, "ReplacementOrderService/Edit", new { REPLACEMENT_ORDER_ID = id });
            // The status is set in the table, not through the service, to put the order into 20
            // without a confirm call.
            Exec("UPDATE replacement_order SET REPLACEMENT_ORDER_STATUS = 20 WHERE REPLACEMENT_ORDER_ID = @id", new { id });
            var refused = await TryPost(host.Client, "ReplacementOrderService/Edit", new { REPLACEMENT_ORDER_ID = id });
            Assert.False(refused.ok);
            // The refusal text carries the message code Replacement_000569.
            Assert.Contains("Replacement_000569", refused.text);
        }

        /// <summary>
        /// Creates an arrangement order, fills it with the owner's stock lines, sends every line to
        /// the dock, then saves and confirms it and checks that all 16 units moved with their LPNs.
        /// </summary>
        [Fact]
        public async Task N9_an_arrangement_moves_two_stock_lines_to_their_target_location_and_completes()
        {
            // The arrangement needs its own number rule and a transfer number rule, along with the
            // receiving rules and the TransferStatus codes.
            NumberRule("INV_ARRANGE", "AR");
            NumberRule("INV_TRANSFER", "TF");
            ReceivingRules();
            await SysCodes(host.Client, "TransferStatus", 10, 20, 60, 150);
            var goods = NewGoods();
            SkuRule(goods);
            var (lpn, otherLpn) = (Key("LPN"), Key("LPN"));
            NewStock(goods, 10, lpn);
            NewStock(goods, 6, otherLpn);

            // The call answers with the new ARRANGE_ID; the order's SKU_OWNER_ID is filled from
            // OWNER_ID and its status starts at 10.
            var arrangeId = (string)await Post(host.Client, "InvArrangeService/AddInvArrangeOrder", new { OWNER_ID = goods.Owner, WH_ID = Warehouse });
            var order = Assert.Single(Rows("SELECT OWNER_ID, SKU_OWNER_ID, ARRANGE_STATUS FROM inv_arrange WHERE ARRANGE_ID = @arrangeId", new { arrangeId }));
            Assert.Equal(goods.Owner, order["SKU_OWNER_ID"]);
            Assert.Equal(10, Convert.ToInt32(order["ARRANGE_STATUS"]));
            // The candidate stock lines are posted back exactly as returned; an empty string
            // answer means they were saved with no error.
            var candidates = await Post(host.Client, "InvArrangeService/GetinvArrangewhD", new { ARRANGE_ID = arrangeId, OWNER_ID = goods.Owner });
            Assert.Equal("", (string)await Post(host.Client, "InvArrangeService/SaveInvArrangeDetail", new { InvArrangeWlist = candidates }));
            // The saved detail rows are fetched by their GUIDs so they can be edited.
            var guids = Rows("SELECT GUID FROM inv_arrange_detail WHERE ARRANGE_ID = @arrangeId", new { arrangeId }).Select(r => (string)r["GUID"]).ToList();
            var lines = (JArray)await Post(host.Client, "InvArrangeService/GetArrangeDetailEdit", new { guid = guids });
            // Every detail line gets the dock as its target location before the lines are saved
            // again.
            foreach (var line in lines)
                line["TO_LOC"] = goods.Dock;
            Assert.Equal("", (string)await Post(host.Client, "InvArrangeService/SaveInvArrangeDetailHistory", new { InvArrangeWlist = lines }));
            // Saving the arrangement yields one result, which must be "Y".
            Assert.Equal("Y", (string)Assert.Single((JArray)await Post(host.Client, "InvArrangeService/SaveArrang", new { arrangeIds = new[] { arrangeId } }))["IS_OK"]);

            var confirmed = Assert.Single((JArray)await Post(host.Client, "InvArrangeService/ConfirmInvArrange", new { arrangeIds = new[] { arrangeId } }));

            Assert.True((string)confirmed["IS_OK"] == "Y", (string)confirmed["ERROR_MSG"]);
            // The confirmed arrangement is at 150; the location now holds 0, and the dock holds 10
            // + 6 = 16.
            Assert.Equal(150, Convert.ToInt32(Scalar("SELECT ARRANGE_STATUS FROM inv_arrange WHERE ARRANGE_ID = @arrangeId", new { arrangeId })));
            Assert.Equal(0m, OnLoc(goods.Sku, goods.Loc));
            Assert.Equal(16m, OnLoc(goods.Sku, goods.Dock));
            // Each LPN arrives at the dock whole, with 6 and 10, so the move kept the pallets
            // apart.
            Assert.Equal(new[] { 6m, 10m }, new[] { otherLpn, lpn }.Select(p => Dec(Scalar("SELECT SUM(INV_QTY) FROM inv_lot_loc_lpn_case WHERE LPN_ID = @p AND LOC = @loc", new { p, loc = goods.Dock }))));
        }

        [Fact]
        public async Task N10_an_lpn_content_line_is_recorded_and_one_of_an_unknown_sku_is_refused()
        {
            // The LPN here has no stock; only content lines are recorded for it.
            var goods = NewGoods();
            var lpn = Key("LPN");

            // One request sends two lines. The second line's SKU id has an X appended, which names
            // no SKU of the owner.
            var results = (JArray)await Post(host.Client, "LpnDetailAppService/CreateLpnDetail", new
            {
                details = new object[]
                {
                    new { LPN_ID = lpn, CASE_ID = lpn + "-C1", OWNER_ID = goods.Owner, SKU_ID = goods.Sku, QTY = 4, STATUS = 10 },
                    new { LPN_ID = lpn, CASE_ID = lpn + "-C2", OWNER_ID = goods.Owner, SKU_ID = goods.Sku + "X", QTY = 1, STATUS = 10 }
                }
            });

            // Results come back in request order: the first line is accepted and the second is
            // refused.
            Assert.Equal(new[] { "Y", "N" }, results.Select(r => (string)r["IS_OK"]));
            // Only carton C1 is stored, with its quantity of 4; the refused line leaves no row.
            var line = Assert.Single(Rows("SELECT CASE_ID, SKU_ID, QTY FROM lpn_detail WHERE LPN_ID = @lpn", new { lpn }));
            Assert.Equal(lpn + "-C1", line["CASE_ID"]);
            Assert.Equal(4m, Convert.ToDecimal(line["QTY"]));
        }

        [Fact]
        public async Task N10_lpn_boms_count_the_kits_their_pallets_stock_and_one_without_a_bom_is_refused()
        {
            // Gives one stock line of 10 on lpn; the lot is not used.
            var (goods, _, lpn) = NewStockLine(10);
            var (bom, empty) = (Key("BOM"), Key("LPN"));
            // One Exec runs two statements separated by a semicolon. The BOM uses its own id as
            // its SKU id, and it has one component, the goods' SKU, with BOM_QTY 2.
            Exec("INSERT INTO bom (BOM_ID, OWNER_ID, SKU_ID, IS_ACTIVE) VALUES (@bom, @o, @bom, 'Y');"
                 + "INSERT INTO bom_detail (BOM_ID, COMPONENT_SKU_ID, COMPONENT_SKU_NAME, BOM_QTY, LINE_ID) VALUES (@bom, @s, @s, 2, 1)", new { bom, o = goods.Owner, s = goods.Sku });

            // The same BOM is saved for the stocked LPN and for a new LPN that has no stock.
            foreach (var id in new[] { lpn, empty })
                await Post(host.Client, "LpnBomService/Save", new { lpnBomEdityDTO = new { BOM_ID = bom, LPN_ID = id, OWNER_ID = goods.Owner, BOM_NAME = bom } });

            // 10 of the component on the pallet make 5 kits of 2; the pallet without it none.
            Assert.Equal(new[] { (5m, 30), (0m, 10) }, new[] { lpn, empty }.Select(id => Rows("SELECT COMPLETE_SET_QTY, COMPLETE_SET_STATUS FROM lpn_bom WHERE BOM_ID = @bom AND LPN_ID = @id", new { bom, id })[0])
                .Select(r => (Dec(r["COMPLETE_SET_QTY"]), Convert.ToInt32(r["COMPLETE_SET_STATUS"]))));
            // A save that names no BOM_ID is refused with the message code LpnBomService_00001.
            Assert.Contains("LpnBomService_00001", (await TryPost(host.Client, "LpnBomService/Save", new { lpnBomEdityDTO = new { LPN_ID = lpn, OWNER_ID = goods.Owner } })).text);
        }

        [Fact]
        public async Task N11_a_maintenance_plan_is_saved_new_and_one_without_an_id_is_refused()
        {
            // The plan id comes from the caller, and the refused save below shows that an empty id
            // is not accepted.
            var planId = Key("MP");

            // The save answers with a bare true, and the new plan is stored at status 10.
            Assert.True((bool)await Post(host.Client, "MaintenancePlanService/SaveMaintenancePlan", new { MAINTENANCE_PLAN_ID = planId }));

            Assert.Equal(10, Convert.ToInt32(Scalar("SELECT MP_STATUS_SC FROM maintenance_plan WHERE MAINTENANCE_PLAN_ID = @planId", new { planId })));
            var refused = await TryPost(host.Client, "MaintenancePlanService/SaveMaintenancePlan", new { MAINTENANCE_PLAN_ID = "" });
            Assert.False(refused.ok);
            // The refusal text carries the message code Inv_000232.
            Assert.Contains("Inv_000232", refused.text);
        }

        [Fact]
        public async Task N11_a_maintenance_tracking_order_of_two_lines_is_created_and_listed_with_its_lines()
        {
            // Neither the tracking id nor the owner needs seeded data; the order is made entirely
            // by the request.
            var (tracking, owner) = (Key("MT"), Key("O"));
            var created = await Post(host.Client, "MaintenanceTrackingService/Create", new
            {
                TRACKING_ID = tracking, OWNER_ID = owner,
                MaintenanceTrackingDetailList = new[] { new { OWNER_ID = owner, SKU_ID = "SA", TRACKING_QTY = 2m, LOT_ATTR01 = "L1" }, new { OWNER_ID = owner, SKU_ID = "SB", TRACKING_QTY = 3m, LOT_ATTR01 = "L2" } }
            });
            // Create answers with the TRACKING_ID it was given.
            Assert.Equal(tracking, (string)created);

            var order = await Post(host.Client, "MaintenanceTrackingService/GetEditDtoById", new { id = tracking });
            // The request gives no SKU_OWNER_ID, and the stored order has it set equal to
            // OWNER_ID.
            Assert.Equal((tracking, owner, owner), ((string)order["TRACKING_ID"], (string)order["OWNER_ID"], (string)order["SKU_OWNER_ID"]));
            // Lines are read through the search endpoint filtered by tracking id and sorted by
            // LINE_ID ascending, so they come back in the order sent: SA with 2 and L1, then SB
            // with 3 and L2.
            var lines = await Post(host.Client, "MaintenanceTrackingService/SearchDetail", new { searchParameters = new { QueryModel = new { Items = new[] { new { Field = "TRACKING_ID", Method = "Equal", Value = tracking } } }, PageInfo = new { CurrentPage = 1, PageSize = 10, SortField = "LINE_ID", SortDirection = "ASC" } } });
            Assert.Equal(new[] { ("SA", 2m, "L1"), ("SB", 3m, "L2") }, lines.Select(l => ((string)l["SKU_ID"], (decimal)l["TRACKING_QTY"], (string)l["LOT_ATTR01"])).ToArray());
        }

        [Fact]
        public async Task N12_two_consumables_uses_of_shipped_orders_are_recorded_and_shipped_out_as_one_consumables_order()
        {
            // Sets up the consumables flow for the goods before any stock or uses exist.
            var goods = NewGoodsOfTwo();
            await ConsumablesFlow(host.Client, goods);
            NewStock(goods, 10, Key("LPN"));
            // Stock of 10 of Sku and 8 of Sku2; the consumables are taken from these lines.
            NewStock(new Goods { Owner = goods.Owner, Sku = goods.Sku2, Pack = goods.Pack, Loc = goods.Loc }, 8, Key("LPN"));
            // Each use belongs to its own shipping order and SKU: 2 of Sku and 3 of Sku2.
            var uses = new[] { (order: Key("SO"), sku: goods.Sku, qty: 2m), (order: Key("SO"), sku: goods.Sku2, qty: 3m) };
            foreach (var use in uses)
            {
                // The shipping orders are inserted directly at status 60 with type SO; they are
                // only the source orders the uses name.
                Exec("INSERT INTO shipping_order (SHIPPING_ORDER_ID, OWNER_ID, SKU_OWNER_ID, ORDER_STATUS_SC, ORDER_TYPE_SC, WH_ID) VALUES (@so, @o, @o, 60, 'SO', @wh)", new { so = use.order, o = goods.Owner, wh = Warehouse });
                // Each use is recorded unconfirmed, CONSUMP_CONFIRM "N", with business type "10".
                await Post(host.Client, "ConsumablesHistoryService/Create", new { ORDER_ID = use.order, OWNER_ID = goods.Owner, CONSUMABLES_ID = use.sku, CONSUMABLES_NAME = use.sku, USE_QTY = use.qty, CONSUMP_CONFIRM = "N", BUSINESS_TYPE = "10" });
            }

            // The one-key call gathers the owner's unconfirmed uses into one consumables order and
            // ships it.
            await Post(host.Client, "ConsumablesHistoryAppService/CreatOrderAndOneKeyProcess", new { search = new { Items = new[] { new { Field = "OWNER_ID", Method = "Equal", Value = goods.Owner } } } });

            // One consumables order of both uses, shipped (60): its lines shipped from the stock, the uses confirmed.
            var order = Assert.Single(Rows("SELECT SHIPPING_ORDER_ID, ORDER_STATUS_SC FROM shipping_order WHERE OWNER_ID = @o AND ORDER_TYPE_SC = 'Consumables'", new { o = goods.Owner }));
            Assert.Equal(60, Convert.ToInt32(order["ORDER_STATUS_SC"]));
            var lines = Rows("SELECT SKU_ID, ORDER_QTY, SHIPPED_QTY FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @id ORDER BY SKU_ID", new { id = order["SHIPPING_ORDER_ID"] });
            Assert.Equal(new[] { goods.Sku, goods.Sku2 }, lines.Select(l => (string)l["SKU_ID"]));
            // The shipped quantities are 2 and 3, sorted by SKU id.
            Assert.Equal(new[] { 2m, 3m }, lines.Select(l => Dec(l["SHIPPED_QTY"])));
            // Stock left: 10 - 2 = 8 and 8 - 3 = 5.
            Assert.Equal(new[] { 8m, 5m }, new[] { OnLoc(goods.Sku, goods.Loc), OnLoc(goods.Sku2, goods.Loc) });
            Assert.Equal(new[] { "Y", "Y" }, Rows("SELECT CONSUMP_CONFIRM FROM consumables_history WHERE OWNER_ID = @o", new { o = goods.Owner }).Select(r => (string)r["CONSUMP_CONFIRM"]));
        }

        [Fact]
        public async Task N12_reversing_an_orders_consumables_uses_marks_only_that_orders_uses()
        {
            var goods = NewGoodsOfTwo();
            // The second order's id is the first's id with "0" appended, so marking by the first
            // id must match the whole id and not just a prefix.
            var order = Key("SO");
            foreach (var id in new[] { order, order + "0" })
            {
                Exec("INSERT INTO shipping_order (SHIPPING_ORDER_ID, OWNER_ID, SKU_OWNER_ID, ORDER_STATUS_SC, ORDER_TYPE_SC, WH_ID) VALUES (@so, @o, @o, 60, 'SO', @wh)", new { so = id, o = goods.Owner, wh = Warehouse });
                // Each order gets one unconfirmed use of 1 of Sku, with business type "0".
                await Post(host.Client, "ConsumablesHistoryService/Create", new { ORDER_ID = id, OWNER_ID = goods.Owner, CONSUMABLES_ID = goods.Sku, CONSUMABLES_NAME = goods.Sku, USE_QTY = 1m, CONSUMP_CONFIRM = "N", BUSINESS_TYPE = "0" });
            }

            await Post(host.Client, "ConsumablesHistoryAppService/ConsumablesShippingReverseMarking", new { orderId = order });

            // Only the named order's use is marked "Y". A null REVERSE_MARKING is read as "", so
            // the other order's use must stay unmarked.
            Assert.Equal(new[] { (order, "Y"), (order + "0", "") }, Rows("SELECT ORDER_ID, REVERSE_MARKING FROM consumables_history WHERE OWNER_ID = @o ORDER BY ORDER_ID", new { o = goods.Owner })
                .Select(r => ((string)r["ORDER_ID"], r["REVERSE_MARKING"] as string ?? "")));
        }

        /// <summary>
        /// ConsumablesHistoryAppService.Create records consumables use by a match rule: its shipping line's generator takes
        /// the packed cartons the request searches and, counting per carton (PACKING), records each carton and the rule's
        /// consumable (its count) on the carton's order.
        /// </summary>
        [Fact]
        public async Task N12_a_match_rule_records_each_packed_carton_and_its_consumables_on_the_cartons_order()
        {
            // Builds outbound data with its own owner and two SKUs, then an order of 5 and 3.
            var data = await OutboundData.Create(host);
            var orderId = await data.CreateOrder(5, 3);
            // The packing list holds two cartons. Carton 0 packs 5 of Sku with type BOX0, and
            // carton 1 packs 5 - 2 = 3 of Sku2 with type BOX1.
            var (packing, cartons) = (Key("PL"), new[] { Key("CN"), Key("CN") });
            await data.Post("ShippingPackingService/AddPacking", new
            {
                SHIPPING_PACKING_ID = packing, SHIPPING_ORDER_ID = orderId, OWNER_ID = data.Owner,
                packingdetail = cartons.Select((c, i) => new { CARTON_NO = c, CARTON_TYPE = "BOX" + i, SHIPPING_ORDER_ID = orderId, packingdetaillist = new[] { new { SHIPPING_ORDER_ID = orderId, CARTON_NO = c, SKU_ID = i == 0 ? data.Sku : data.Sku2, PACKING_QTY = 5m - 2 * i } } })
            });
            var (tape, rule) = (Key("TP"), Key("CR"));
            // Marks tape as a consumable SKU of the owner.
            Exec("INSERT INTO sku_rule (OWNER_ID, SKU_ID, IS_CONSUMABLES) VALUES (@o, @tape, 'Y')", new { o = data.Owner, tape });
            await data.Post("ConsumablesMatchRuleService/Create", new { entity = new { CONSUMABLES_MATCH_RULE_ID = rule, CONSUMABLES_MATCH_RULE_NAME = rule, IS_ACTIVE = "Y" } });
            // The match rule's detail line is created, and its GUID comes back; the setting below
            // hangs off that GUID.
            var line = (string)await data.Post("ConsumablesMatchRuleAppService/CreateDetailAsPossible", new { data = new { CONSUMABLES_MATCH_RULE_ID = rule, CONSUMABLES_REGIRST_PROCESS = "0", CONSUMABLES_REGIRST_TYPE = "10", IS_ACTIVE = "Y" } });
            // The setting adds 2 of tape per match, with CONSUMABLES_MATCH_TYPE "0", and does not
            // take it off the stock (IS_SUB_INV_QTY "N").
            await data.Post("ConsumablesMatchRuleService/CreateSetting", new { entity = new { CONSUMABLES_MATCH_RULE_ID = rule, DETAIL_GUID = line, CONSUMABLES_ID = tape, CONSUMABLES_NAME = "tape", CONSUMABLES_OWNER_ID = data.Owner, CONSUMABLES_MATCH_TYPE = "0", CONSUMABLES_COUNT = 2m, IS_SUB_INV_QTY = "N" } });

            // The request searches the cartons by packing id and applies the rule to each one.
            await data.Post("ConsumablesHistoryAppService/Create", new { request = new { CONSUMABLES_MATCH_RULE_ID = rule, QueryModel = new { Items = new[] { new { Field = "SHIPPING_PACKING_ID", Method = "Equal", Value = packing } } } } });

            var uses = Rows("SELECT CARTON_NO, CONSUMABLES_ID, CONSUMABLES_NAME, USE_QTY, ORDER_ID, OWNER_ID FROM consumables_history WHERE CONSUMABLES_MATCH_RULE_ID = @rule ORDER BY CARTON_NO, USE_QTY", new { rule });
            // Each carton gives two uses: the carton itself under its own number with 1, and tape
            // with 2. Sorting by CARTON_NO and then USE_QTY puts the 1 before the 2 within each
            // carton.
            Assert.Equal(cartons.OrderBy(c => c).SelectMany(c => new[] { (c, c, 1m), (c, tape, 2m) }), uses.Select(u => ((string)u["CARTON_NO"], (string)u["CONSUMABLES_ID"], Dec(u["USE_QTY"]))));
            // Every use is booked on the order the cartons were packed for, under the outbound
            // owner.
            Assert.All(uses, u => Assert.Equal((orderId, data.Owner), ((string)u["ORDER_ID"], (string)u["OWNER_ID"])));
        }

        [Fact]
        public async Task N13_two_abnormal_work_orders_are_raised_new_and_closed_as_a_case_and_a_new_one_is_not_closed()
        {
            // Abnormal work orders are numbered through the rule with the prefix AW and use the
            // status codes 10, 20 and 30.
            NumberRule("ABNORMAL_WORK_ORDER", "AW");
            await SysCodes(host.Client, "AbnormalStatus", 10, 20, 30);
            // Each source id is new, so each row can be found by its source afterwards.
            var sources = new[] { Key("R"), Key("R") };

            var results = (JArray)await Post(host.Client, "AbnormalWorkOrderAppService/CreateOrders", new
            {
                abnormalOrders = sources.Select(source => new { abnormalOrder = new { SOURCE_ORDER_ID = source, ABNORMAL_REASON = "damaged " + source, BUSINESS_MODULE = "Inbound" } })
            });

            // Both orders are accepted, one result each, in request order.
            Assert.Equal(new[] { "Y", "Y" }, results.Select(r => (string)r["IS_OK"]));
            // The status is compared as the string '10'; an order found this way was created new.
            var ids = sources.Select(source => (string)Scalar("SELECT ABNORMAL_WORK_ORDER_ID FROM abnormal_work_order WHERE SOURCE_ORDER_ID = @source AND ABNORMAL_STATUS_SC = '10'", new { source })).ToList();
            Assert.All(ids, id => Assert.False(string.IsNullOrEmpty(id)));
            // The reason is stored as sent: "damaged " followed by the source id.
            Assert.Equal("damaged " + sources[1], Scalar("SELECT ABNORMAL_REASON FROM abnormal_work_order WHERE ABNORMAL_WORK_ORDER_ID = @id", new { id = ids[1] }));

            // Moves both orders forward to 20; there is one result for each id.
            var closed = (JArray)await Post(host.Client, "AbnormalWorkOrderAppService/UpdateStatusAsPossible", new { ids, currentStatus = "20", isForward = true });
            Assert.Equal(new[] { "Y", "Y" }, closed.Select(r => (string)r["IS_OK"]));
            foreach (var id in ids)
            {
                Assert.Equal("20", Scalar("SELECT ABNORMAL_STATUS_SC FROM abnormal_work_order WHERE ABNORMAL_WORK_ORDER_ID = @id", new { id }));
                // Each order writes a status row for 20 that has its end date set.
                Assert.NotNull(Scalar("SELECT EXECUTE_E_DATE FROM abnormal_work_order_status WHERE ABNORMAL_WORK_ORDER_ID = @id AND STATUS = 20", new { id }));
            }

            // Closing (30) needs a closed case: a new order is refused and stays new.
            await Post(host.Client, "AbnormalWorkOrderAppService/CreateOrders", new { abnormalOrders = new[] { new { abnormalOrder = new { SOURCE_ORDER_ID = sources[0] + "N", ABNORMAL_REASON = "late", BUSINESS_MODULE = "Inbound" } } } });
            // The new order is found by its source id, which differs from the earlier sources
            // because of the N suffix.
            var fresh = (string)Scalar("SELECT ABNORMAL_WORK_ORDER_ID FROM abnormal_work_order WHERE SOURCE_ORDER_ID = @source", new { source = sources[0] + "N" });
            var refused = Assert.Single((JArray)await Post(host.Client, "AbnormalWorkOrderAppService/UpdateStatusAsPossible", new { ids = new[] { fresh }, currentStatus = "30", isForward = true }));
            // The move straight from 10 to 30 is refused, and the order stays at "10".
            Assert.Equal("N", (string)refused["IS_OK"]);
            Assert.Equal("10", Scalar("SELECT ABNORMAL_STATUS_SC FROM abnormal_work_order WHERE ABNORMAL_WORK_ORDER_ID = @id", new { id = fresh }));
        }

        [Fact]
        public async Task N7_two_count_plans_are_created_new_and_listed_with_their_names_sort_and_execution_counts()
        {
            // Two plans, each with its own name, location sort field and execution count.
            var plans = new[] { (id: Key("CP"), name: "aisle A weekly", sort: "LOC", count: 4), (id: Key("CP"), name: "aisle B monthly", sort: "SKU_ID", count: 12) };
            foreach (var plan in plans)
                await Post(host.Client, "InvCountPlanService/Create", new { INV_COUNT_PLAN_ID = plan.id, INV_COUNT_PLAN_NAME = plan.name, LOC_SORT_FIELD = plan.sort, PLAN_EXEC_COUNT = plan.count });

            // The In filter takes the array of both ids. The sort is by name ascending, and "aisle
            // A weekly" sorts before "aisle B monthly", so the list follows the array order.
            var listed = (JArray)await Post(host.Client, "InvCountPlanService/Search", new
            {
                QueryModel = new { Items = new[] { new { Field = "INV_COUNT_PLAN_ID", Method = "In", Value = plans.Select(p => p.id).ToArray() } } },
                PageInfo = new { CurrentPage = 1, PageSize = 10, SortField = "INV_COUNT_PLAN_NAME", SortDirection = "ASC" }
            });

            Assert.Equal(plans.Select(p => p.id), listed.Select(l => (string)l["INV_COUNT_PLAN_ID"]));
            Assert.Equal(plans.Select(p => (p.name, p.sort, p.count)), listed.Select(l => ((string)l["INV_COUNT_PLAN_NAME"], (string)l["LOC_SORT_FIELD"], (int)l["PLAN_EXEC_COUNT"])));
            // Both plans come back at status 10.
            Assert.All(listed, l => Assert.Equal(10, (int)l["STATUS"]));
        }

        [Fact]
        public async Task K20_two_inventory_compares_keep_their_count_type_and_their_remarks()
        {
            // Each compare number is new; the two differ in count type (FST and SEC) and in their
            // two remark fields.
            var compares = new[] { (no: Key("PD-"), type: "FST", remark: "zone A", note: "first round"), (no: Key("PD-"), type: "SEC", remark: "zone B", note: "second round") };

            // Create answers with the INV_COUNT_NO it was sent.
            foreach (var compare in compares)
                Assert.Equal(compare.no, (string)await Post(host.Client, "SCM.WMS7.Service.CustomsDeclaration.InvCompareService/Create", new { INV_COUNT_NO = compare.no, INVCOUNT_TYPE_SC = compare.type, UDF1 = compare.remark, UDF2 = compare.note }));

            foreach (var compare in compares)
            {
                var row = Assert.Single(Rows("SELECT INVCOUNT_TYPE_SC, UDF1, UDF2, CREATED_BY FROM invcompare WHERE INV_COUNT_NO = @no", new { compare.no }));
                // Each row keeps its own type and remarks, and CREATED_BY is "admin" under this
                // host.
                Assert.Equal((compare.type, compare.remark, compare.note, "admin"), ((string)row["INVCOUNT_TYPE_SC"], (string)row["UDF1"], (string)row["UDF2"], (string)row["CREATED_BY"]));
            }
        }

        /// <summary>
        /// A one-key ownership transfer of one unit (one whole pack) on each line moves each unit to the new owner.
        /// </summary>
        [Fact]
        public async Task N4_a_one_key_ownership_transfer_of_one_unit_on_each_line_moves_each_unit()
        {
            // The same two stock lines as in the other transfer tests, 10 of Sku and 8 of Sku2,
            // each moved one unit.
            var (from, to, lot, lpn, otherLot, otherLpn, order) = await OtransferGoods();

            await Post(host.Client, "InvOtransferAppService/OneKeyConfirm", new { invOtransferDto = order(1, 1) });

            var id = (string)Assert.Single(Rows("SELECT OTRANSFER_ID FROM inv_otransfer WHERE OWNER_ID = @o AND OTRANSFER_STATUS_SC = 60", new { o = from.Owner }))["OTRANSFER_ID"];
            Assert.Equal(new[] { 1m, 1m }, Rows("SELECT OTRANSFER_CONFIRM_QTY FROM inv_otransfer_detail WHERE OTRANSFER_ID = @id ORDER BY LINE_ID", new { id }).Select(l => Dec(l["OTRANSFER_CONFIRM_QTY"])));
            // One unit left each line: 10 - 1 = 9 and 8 - 1 = 7.
            Assert.Equal(new[] { 9m, 7m }, new[] { Line(lot, from.Loc, lpn), Line(otherLot, from.Loc, otherLpn) }.Select(l => Dec(l["INV_QTY"])));
            // Moved sorts by quantity, and both quantities are 1, so the rows are put back into
            // Sku, Sku2 order before they are compared.
            Assert.Equal(new[] { (from.Sku, 1m), (from.Sku2, 1m) }, Moved(from, to).OrderBy(m => m.Item1 == from.Sku ? 0 : 1));
        }

        /// <summary>
        /// The stock by SKU of two received SKUs (their SKU master naming the owner) lists each with its owner's name and
        /// its quantity; under a hold condition it lists only the SKU with held stock, with its owner's name and its held
        /// and on-hand quantities.
        /// </summary>
        [Fact]
        public async Task N1_the_stock_by_sku_lists_each_sku_with_its_owner_name_and_a_hold_condition_lists_the_held_one()
        {
            // The hold is numbered through INV_HOLD with the prefix HD.
            NumberRule("INV_HOLD", "HD");
            // The goods are set up without pallets before they are received.
            var goods = NewGoodsOfTwo(palletized: false);
            // Sets OWNER_NAME on the SKU master rows to the owner id, so the expected owner name
            // in the results is the owner id.
            Exec("UPDATE sku SET OWNER_NAME = @o WHERE OWNER_ID = @o", new { o = goods.Owner });
            // Receives 10 of Sku and 4 of Sku2 from a receipt that has arrived.
            await Post(host.Client, "ReceiptReceivingAppService/Receiving", new { receiptId = await Arrived(host.Client, goods, (goods.Sku, 10m), (goods.Sku2, 4m)) });
            // The first stock row of Sku supplies the lot, key lot, LPN and case that the hold
            // must name.
            var stock = Rows("SELECT LOT, KEY_LOT, LPN_ID, CASE_ID FROM inv_lot_loc_lpn_case WHERE OWNER_ID = @o AND SKU_ID = @s", new { o = goods.Owner, s = goods.Sku })[0];
            // Holds 3 of the received Sku at the dock, with reason QC.
            await Post(host.Client, "SCM.WMS7.Service.InvInfoService/ExecuteHold", new { invHoldList = new[] { new { OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = goods.Sku, LOT = stock["LOT"], KEY_LOT = stock["KEY_LOT"], LOC = goods.Dock, LPN_ID = stock["LPN_ID"], CASE_ID = stock["CASE_ID"], HOLD_QTY = 3, HOLD_REASON_SC = "QC" } } });
            // Builds a search request sorted by SKU_ID ascending from any number of filter items.
            object Search(params object[] items) => new { seachParameters = new { QueryModel = new { Items = items }, PageInfo = new { CurrentPage = 1, PageSize = 10, SortField = "SKU_ID", SortDirection = "ASC" } } };
            var ofOwner = new { Field = "OWNER_ID", Method = "Equal", Value = goods.Owner };

            var all = (JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/GetInvSkuQueryDTOList", Search(ofOwner));

            // Sku shows 10 on hand with 3 held, and Sku2 shows 4 with none held.
            Assert.Equal(new[] { (goods.Sku, 10m, 3m), (goods.Sku2, 4m, 0m) }, all.Select(r => ((string)r["SKU_ID"], (decimal)r["INV_QTY"], (decimal)r["HOLD_QTY"])));
            Assert.All(all, r => Assert.Equal(goods.Owner, (string)r["OWNER_NAME"]));
            // Adding HOLD_QTY greater than 0 leaves only Sku, still showing its on-hand 10 and
            // held 3.
            var held = Assert.Single((JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/GetInvSkuQueryDTOList", Search(ofOwner, new { Field = "HOLD_QTY", Method = "GreaterThan", Value = 0 })));
            Assert.Equal((goods.Sku, 10m, 3m, goods.Owner), ((string)held["SKU_ID"], (decimal)held["INV_QTY"], (decimal)held["HOLD_QTY"], (string)held["OWNER_NAME"]));
        }

        /// <summary>
        /// A pallet's kit count under a BOM of 2 of one SKU and 3 of the other, with 7 and 10 of them on the pallet, is 3 whole
        /// kits with stock left over (3.5, a part set); one without the pallet is refused.
        /// </summary>
        [Fact]
        public async Task N10_a_pallets_lpn_bom_counts_its_whole_kits_and_marks_the_stock_left_over()
        {
            var goods = NewGoodsOfTwo();
            // Both SKUs are stocked on the same LPN: 7 of Sku and 10 of Sku2.
            var (lpn, bom) = (Key("LPN"), Key("BOM"));
            NewStock(goods, 7, lpn);
            NewStock(new Goods { Owner = goods.Owner, Sku = goods.Sku2, Pack = goods.Pack, Loc = goods.Loc }, 10, lpn);
            Exec("INSERT INTO bom_detail (BOM_ID, OWNER_ID, COMPONENT_SKU_ID, COMPONENT_SKU_NAME, BOM_QTY, LINE_ID) VALUES (@bom, @o, @s, @s, 2, 1), (@bom, @o, @s2, @s2, 3, 2)",
                new { bom, o = goods.Owner, s = goods.Sku, s2 = goods.Sku2 });

            await Post(host.Client, "LpnBomService/Save", new { lpnBomEdityDTO = new { BOM_ID = bom, LPN_ID = lpn, OWNER_ID = goods.Owner } });

            var kit = Assert.Single(Rows("SELECT COMPLETE_SET_QTY, COMPLETE_SET_STATUS FROM lpn_bom WHERE BOM_ID = @bom AND LPN_ID = @lpn", new { bom, lpn }));
            // The stored kit count is expected to be 3.5, which equals 7 divided by the first
            // component's BOM_QTY of 2.
            Assert.Equal(3.5m, Dec(kit["COMPLETE_SET_QTY"]));
            // A save that names no LPN_ID fails.
            Assert.False((await TryPost(host.Client, "LpnBomService/Save", new { lpnBomEdityDTO = new { BOM_ID = bom, OWNER_ID = goods.Owner } })).ok);
        }

        /// <summary>
        /// Cancelling the confirmation of a confirmed ownership transfer gives its lines back their allocated status and the
        /// old owner its stock, and writes its operation log; a cancel of an unknown transfer fails and writes none.
        /// </summary>
        [Fact]
        public async Task N4_cancelling_a_confirmed_ownership_transfer_writes_its_operation_log()
        {
            // Confirms a transfer of 4 and 3 in one call, then finds it by owner and status 60.
            var (from, to, lot, lpn, otherLot, otherLpn, order) = await OtransferGoods();
            await Post(host.Client, "InvOtransferAppService/OneKeyConfirm", new { invOtransferDto = order(4, 3) });
            var id = (string)Assert.Single(Rows("SELECT OTRANSFER_ID FROM inv_otransfer WHERE OWNER_ID = @o AND OTRANSFER_STATUS_SC = 60", new { o = from.Owner }))["OTRANSFER_ID"];

            // Counts the operation log rows written for one transfer id.
            long Logs(string otransferId) => Convert.ToInt64(Scalar("SELECT COUNT(*) FROM inventory_operation WHERE INVENTORY_ID = @otransferId", new { otransferId }));
            // The count before the cancel is the baseline, so rows written by creation and
            // confirmation are left out.
            var before = Logs(id);

            // The cancel answers with one result for the transfer.
            var cancelled = Assert.Single((JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/OtransferCancelConfirm", new { otransferid = id }));

            Assert.True((string)cancelled["IS_OK"] == "Y", (string)cancelled["ERROR_MSG"]);
            // Every detail line goes back to 20.
            Assert.All(Rows("SELECT OTRANSFER_STATUS_SC FROM inv_otransfer_detail WHERE OTRANSFER_ID = @id", new { id }), l => Assert.Equal(20, Convert.ToInt32(l["OTRANSFER_STATUS_SC"])));
            // The old owner's lines are back to 10 and 8 from 6 and 5.
            Assert.Equal(new[] { 10m, 8m }, new[] { Line(lot, from.Loc, lpn), Line(otherLot, from.Loc, otherLpn) }.Select(l => Dec(l["INV_QTY"])));
            // The cancel's own step log and the cancel-confirm's operation log.
            Assert.Equal(before + 2, Logs(id));
            // An id made the same way but never created is unknown to the service.
            var unknown = Key("OT");
            Assert.Equal("N", (string)Assert.Single((JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/OtransferCancelConfirm", new { otransferid = unknown }))["IS_OK"]);
            // The failed cancel writes no log row for the unknown id.
            Assert.Equal(0L, Logs(unknown));
        }

        /// <summary>
        /// An ownership transfer whose two lines name only their goods owners (same SKU on both sides) takes the header's
        /// owners, names each line's target goods from the new owner's SKU, and moves the stock to the new owner.
        /// </summary>
        [Fact]
        public async Task N4_an_ownership_transfer_whose_lines_leave_the_owners_blank_takes_the_headers_owners_and_the_new_owners_sku_names()
        {
            // Uses the same transfer setup, and the line builder below leaves the owners off each
            // line.
            var (from, to, lot, lpn, otherLot, otherLpn, order) = await OtransferGoods();
            // Prefixes "new " to the new owner's SKU names, so each target name can be told apart
            // from its source name.
            Exec("UPDATE sku SET SKU_NAME = CONCAT('new ', SKU_NAME) WHERE OWNER_ID = @to", new { to = to.Owner });
            // Each line gives only the SKU owners and omits OWNER_ID and TO_OWNER_ID; the header
            // still gives all four owners.
            object Blank(string sku, string l, string p, decimal qty) => new
            {
                SKU_OWNER_ID = from.Owner, SKU_ID = sku, LOT = l, LOC = from.Loc, LPN_ID = p, CASE_ID = "*", OTRANSFER_QTY = qty, PACK_ID = from.Pack,
                TO_SKU_OWNER_ID = to.Owner, TO_SKU_ID = sku, TO_OTRANSFER_QTY = qty, TO_PACK_ID = from.Pack, TO_LOC = from.Dock
            };

            var id = (string)await Post(host.Client, "InvOtransferAppService/Create", new { data = new { OWNER_ID = from.Owner, SKU_OWNER_ID = from.Owner, TO_OWNER_ID = to.Owner, TO_SKU_OWNER_ID = to.Owner,
                detailList = new[] { Blank(from.Sku, lot, lpn, 4), Blank(from.Sku2, otherLot, otherLpn, 3) } } });

            // The stored lines take OWNER_ID and TO_OWNER_ID from the header.
            var lines = Rows("SELECT OWNER_ID, TO_OWNER_ID, SKU_NAME, TO_SKU_NAME FROM inv_otransfer_detail WHERE OTRANSFER_ID = @id ORDER BY LINE_ID", new { id });
            Assert.Equal(2, lines.Count);
            Assert.All(lines, l => Assert.Equal((from.Owner, to.Owner), ((string)l["OWNER_ID"], (string)l["TO_OWNER_ID"])));
            // The target name comes from the new owner's SKU master: "new " followed by the source
            // name.
            Assert.All(lines, l => Assert.Equal("new " + (string)l["SKU_NAME"], (string)l["TO_SKU_NAME"]));
            Assert.All(await Post(host.Client, "InvOtransferAppService/AutoAllocateAsPossible", new { otransferId = id }), r => Assert.Equal("Y", (string)r["IS_OK"]));
            Assert.All(await Post(host.Client, "InvOtransferAppService/AutoConfirmAsPossible", new { otransferId = id }), r => Assert.Equal("Y", (string)r["IS_OK"]));
            // Allocation and confirmation then move 4 and 3 to the new owner at the dock.
            Assert.Equal(new[] { (from.Sku, 4m), (from.Sku2, 3m) }, Moved(from, to));
        }

        /// <summary>
        /// The ownership transfer service's own allocation of an order whose two SKUs have no SKU rule, and so no allocation
        /// rule, is refused with the allocation's message and leaves the order New and the stock free.
        /// </summary>
        [Fact]
        public async Task N4_allocating_an_ownership_transfer_whose_skus_have_no_allocation_rule_is_refused_and_leaves_it_new()
        {
            // Uses the usual transfer setup, then deletes the old owner's SKU rules.
            var (from, to, lot, lpn, otherLot, otherLpn, order) = await OtransferGoods();
            Exec("DELETE FROM sku_rule WHERE OWNER_ID = @o", new { o = from.Owner });
            // Creation still succeeds without SKU rules, and the order is at status 10.
            var id = (string)await Post(host.Client, "InvOtransferAppService/Create", new { data = order(4, 3) });

            // Allocation is called on the base info service and given a warehouse whose WH_GID is
            // the test warehouse and whose WH_ID is "W1".
            var result = await Post(host.Client, "BaseInfoService/InvOtransferAllocate", new { otransferId = id, wh = new { WH_GID = Warehouse, WH_ID = "W1" } });

            Assert.Equal("N", (string)result["IS_OK"]);
            // The refusal carries the message code Inv_000035 in ERROR_MSG.
            Assert.Contains("Inv_000035", (string)result["ERROR_MSG"]);
            Assert.Equal(10, Convert.ToInt32(Scalar("SELECT OTRANSFER_STATUS_SC FROM inv_otransfer WHERE OTRANSFER_ID = @id", new { id })));
            // Nothing was allocated on either source line, so both stock lines stay free.
            Assert.Equal(new[] { 0m, 0m }, new[] { Line(lot, from.Loc, lpn), Line(otherLot, from.Loc, otherLpn) }.Select(l => Dec(l["ALLOCATED_QTY"])));
        }

        /// <summary>
        /// Serial intercepts imported for two serial-managed SKUs, each one all-digit serial of 20 digits, are both stored.
        /// </summary>
        [Fact]
        public async Task N10_two_serial_intercepts_of_twenty_digit_serials_are_both_stored()
        {
            // Both SKUs of the owner are set up to have serials, under a new serial rule.
            var goods = NewGoodsOfTwo();
            var rule = Key("SR");
            Exec("INSERT INTO serial_rule (SERIAL_RULE_ID, SERIAL_RULE_NAME, SERIAL_BUSINESS, WH_ID) VALUES (@rule, @rule, '10', @wh)", new { rule, wh = Warehouse });
            // Every SKU rule of the owner is switched to serial management under the rule.
            Exec("UPDATE sku_rule SET IS_SERIAL = 'Y', SERIAL_RULE_ID = @rule WHERE OWNER_ID = @o", new { rule, o = goods.Owner });
            // Each serial has 20 digits, more than a 64-bit integer can hold, so they are compared
            // as strings.
            var serials = new[] { (sku: goods.Sku, no: "12345678901234567890"), (sku: goods.Sku2, no: "98765432109876543210") };

            // Each intercept's begin and end serial are the same, so each covers one serial; the
            // intercept type is "10".
            var results = (JArray)await Post(host.Client, "InvSerialManagerService/BatchProcessDataSerialIntercept", new
            {
                serialInterceptList = serials.Select(s => new { OWNER_ID = goods.Owner, SKU_ID = s.sku, BEGIN_SERIAL_NO = s.no, END_SERIAL_NO = s.no, INTERCEPT_TYPE_SC = "10" })
            });

            Assert.All(results, r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            // Both serials are stored as sent, one per SKU, sorted by SKU_ID.
            Assert.Equal(serials, Rows("SELECT SKU_ID, SERIAL_NO FROM serial_intercept WHERE OWNER_ID = @o ORDER BY SKU_ID", new { o = goods.Owner })
                .Select(r => ((string)r["SKU_ID"], (string)r["SERIAL_NO"])));
        }
    }
}
