/*
 * Drives the stock jobs over HTTP against the shared host. Each test builds its stock with helpers
 * (NewStockLine, NewStock, NewGoodsOfTwo, or Arrived followed by Receiving onto the dock), posts
 * to a service route, and then reads quantities back with Line, Lot, OnLoc, Rows and Scalar. Move
 * and transfer tests first register a number rule and the status codes, because the services
 * number their orders from the rule and set those statuses. Batched routes take an array of
 * method-and-args calls run in order on one instance, so a setup call such as SetData must come
 * first. Refusals are read with TryPost, which returns ok and text instead of throwing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.InboundData;
using static SCM.WMS7.Tests.Jobs.StockData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// The stock jobs over HTTP (JOBS.md part 4, and O3's allocation): each moves stock through the stored
    /// procedure SP_INVENTORY_EXECUTE (Schema/procedures.sql), and each test reads the quantities it leaves on
    /// the stock line (inv_lot_loc_lpn_case) and on its lot (inv_lot).
    /// </summary>
    [Collection("host")]
    public class StockJobTests
    {
        /// <summary>
        /// Every class in the "host" collection shares this fixture and its database. Tests
        /// therefore filter their reads by the fresh owner, lot, LPN or order ids they create.
        /// </summary>
        private readonly HostFixture host;

        public StockJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task N5_held_stock_leaves_the_available_quantity_and_a_partial_unhold_gives_part_back()
        {
            // NewStockLine(10) creates one stock line of 10 and returns its goods, lot and LPN.
            // Every quantity below is read against that line.
            var (goods, lot, lpn) = NewStockLine(10);

            // The hold names the stock line by owner, SKU, lot, KEY_LOT "K"+lot, location, LPN and
            // case "*"; HOLD_QTY 4 holds 4 of the 10.
            var held = (JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/ExecuteHold", new
            {
                invHoldList = new[] { new { OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = goods.Sku, LOT = lot, KEY_LOT = "K" + lot, LOC = goods.Loc, LPN_ID = lpn, CASE_ID = "*", HOLD_QTY = 4, HOLD_REASON_SC = "QC" } }
            });

            var result = Assert.Single(held);
            // Passing ERROR_MSG as the assertion message makes a failure report the service's own
            // reason instead of a bare false.
            Assert.True((string)result["IS_OK"] == "Y", (string)result["ERROR_MSG"]);
            Assert.Equal(4m, Dec(Line(lot, goods.Loc, lpn)["HOLD_QTY"]));
            // The hold is recorded twice, on the stock line and on its lot, and both must show the
            // same 4.
            Assert.Equal(4m, Dec(Lot(lot)["HOLD_QTY"]));
            // The release refers to the hold by the DATA_ID the hold answered. UNHOLD_QTY 1 gives
            // back part of it: 4 - 1 = 3 stays held.
            var released = (JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/ExecuteUnHold", new
            {
                invHoldList = new[] { new { HOLD_ID = (string)result["DATA_ID"], UNHOLD_QTY = 1, HOLD_REASON_SC = "OK", OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = goods.Sku, LOT = lot, KEY_LOT = "K" + lot, LOC = goods.Loc, LPN_ID = lpn, CASE_ID = "*" } }
            });
            Assert.True((string)released[0]["IS_OK"] == "Y", (string)released[0]["ERROR_MSG"]);
            Assert.Equal(3m, Dec(Line(lot, goods.Loc, lpn)["HOLD_QTY"]));
            // A hold only reserves stock, so INV_QTY stays at 10 through both the hold and the
            // partial release.
            Assert.Equal(10m, Dec(Line(lot, goods.Loc, lpn)["INV_QTY"]));
            var unhold = Assert.Single(Rows("SELECT UNHOLD_QTY, UNHOLD_REASON_SC, UNHOLD_BY FROM inv_hold_detail WHERE HOLD_ID = @id", new { id = (string)result["DATA_ID"] }));
            // UNHOLD_BY records the request's user, which is "admin" in this host.
            Assert.Equal((1m, "OK", "admin"), (Dec(unhold["UNHOLD_QTY"]), (string)unhold["UNHOLD_REASON_SC"], (string)unhold["UNHOLD_BY"]));
        }

        [Fact]
        public async Task N6_a_confirmed_adjustment_changes_the_stock_and_one_taking_held_stock_is_refused()
        {
            var (goods, lot, lpn) = NewStockLine(10);
            // NewAdjustment builds an adjustment line that expects 10 on the stock line and
            // changes it by -3. Confirmed, it leaves 10 - 3 = 7.
            var adjId = NewAdjustment(goods, lot, lpn, 10, -3);

            // lineIds is a string of line numbers; "1" confirms the adjustment's only line.
            var confirmed = (JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/ConfirmInvAdjDetail", new { adjId, lineIds = "1" });

            Assert.True((string)confirmed[0]["IS_OK"] == "Y", (string)confirmed[0]["ERROR_MSG"]);
            Assert.Equal(7m, Dec(Line(lot, goods.Loc, lpn)["INV_QTY"]));
            // The change reaches both the stock line and its lot, so both read 7.
            Assert.Equal(7m, Dec(Lot(lot)["INV_QTY"]));
            Assert.Equal(60, Convert.ToInt32(Scalar("SELECT ADJ_STATUS_SC FROM inv_adj_detail WHERE ADJ_ID = @adjId", new { adjId })));

            // 7 on hand, 5 of them held: taking 3 more away is short of available stock and changes nothing.
            Exec("UPDATE inv_lot_loc_lpn_case SET HOLD_QTY = 5 WHERE LOT = @lot", new { lot });
            // The second adjustment expects the 7 now on hand, so it is refused for lack of
            // available stock, not for a quantity mismatch.
            var shortId = NewAdjustment(goods, lot, lpn, 7, -3);
            var refused = (JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/ConfirmInvAdjDetail", new { adjId = shortId, lineIds = "1" });
            Assert.Equal("N", (string)refused[0]["IS_OK"]);
            // The message carries the computed numbers: 7 on hand minus the 5 held on the line
            // leaves 2, which is less than the 3 asked.
            Assert.Contains("Inventory short: available qty 2 < 3", (string)refused[0]["ERROR_MSG"]);
            Assert.Equal(7m, Dec(Line(lot, goods.Loc, lpn)["INV_QTY"]));
        }

        [Fact]
        public async Task N2_a_one_click_move_takes_part_of_a_stock_line_to_another_location_and_more_than_stock_is_refused()
        {
            // Move orders take their ids from the INV_MOVE rule, and their statuses come from the
            // MoveStatus codes. Both are needed before any move call.
            NumberRule("INV_MOVE", "MV");
            await SysCodes(host.Client, "MoveStatus", 10, 20, 30, 40, 50, 60, 70, 150);
            var (goods, lot, lpn) = NewStockLine(10);
            // Move builds a request from the stock line's location to the dock that keeps the same
            // LPN and case "*". Only the quantity varies between the two calls.
            object Move(decimal moveQty) => new
            {
                ownerId = goods.Owner,
                skuId = goods.Sku,
                fromInvInfo = new { LOT = lot, LOC = goods.Loc, LPN_ID = lpn, CASE_ID = "*" },
                toInvInfo = new { LOC = goods.Dock, LPN_ID = lpn, CASE_ID = "*" },
                moveQty
            };

            // The one-click move creates the order, allocates it and confirms it in one call, and
            // answers with the new move id.
            var moveId = (string)await Post(host.Client, "InvMoveAppService/OneClickConfirmBySku", Move(6));

            Assert.Equal(4m, Dec(Line(lot, goods.Loc, lpn)["INV_QTY"]));
            // Worked: 6 of the 10 leave the location, leaving 10 - 6 = 4, and arrive on the dock
            // on the same LPN.
            Assert.Equal(6m, Dec(Line(lot, goods.Dock, lpn)["INV_QTY"]));
            Assert.Equal(60, Convert.ToInt32(Scalar("SELECT MOVE_STATUS_SC FROM inv_move WHERE MOVE_ID = @moveId", new { moveId })));
            // Only 4 remain, so a move of 5 exceeds the stock. It is refused with code
            // InvMoveServiceNew_00018 and the location keeps its 4.
            var refused = await TryPost(host.Client, "InvMoveAppService/OneClickConfirmBySku", Move(5));
            Assert.False(refused.ok);
            Assert.Contains("InvMoveServiceNew_00018", refused.text);
            Assert.Equal(4m, Dec(Line(lot, goods.Loc, lpn)["INV_QTY"]));
        }

        [Fact]
        public async Task N2_an_rf_move_takes_two_stock_lines_to_another_location_through_the_whole_order_allocation()
        {
            NumberRule("INV_MOVE", "MV");
            await SysCodes(host.Client, "MoveStatus", 10, 20, 30, 40, 50, 60, 70, 150);
            var (goods, lot, lpn) = NewStockLine(10);
            var otherLpn = Key("LPN");
            // NewStock adds a second line of 6 of the same SKU at the same location on otherLpn,
            // and returns its new lot.
            var otherLot = NewStock(goods, 6, otherLpn);
            // Row describes one stock line as the RF screen would send it, with USABLE_QTY set to
            // that line's quantity.
            object Row(string l, string p, decimal qty) => new { OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = goods.Sku, LOT = l, KEY_LOT = "K" + l, LOC = goods.Loc, LPN_ID = p, CASE_ID = "*", USABLE_QTY = qty, PACK_ID = goods.Pack };

            // qty 12 is spread over the listed lines in order: the first line gives all 10 and the
            // second gives the remaining 2 of its 6. The empty tolpnid and tocaseid leave each
            // part on its own LPN at the dock.
            var moved = await Post(host.Client, "SCM.WMS7.Service.InvInfoService/MoveForRF", new { list = new[] { Row(lot, lpn, 10), Row(otherLot, otherLpn, 6) }, whgid = Warehouse, qty = 12, toloc = goods.Dock, tocaseid = "", tolpnid = "" });

            Assert.Equal("Y", (string)moved["IS_OK"]);
            // OnLoc sums the SKU over the location: 0 left from the first line plus 6 - 2 = 4 from
            // the second.
            Assert.Equal(4m, OnLoc(goods.Sku, goods.Loc));
            Assert.Equal(4m, Dec(Line(otherLot, goods.Loc, otherLpn)["INV_QTY"]));
            Assert.Equal(10m, Dec(Line(lot, goods.Dock, lpn)["INV_QTY"]));
            Assert.Equal(2m, Dec(Line(otherLot, goods.Dock, otherLpn)["INV_QTY"]));
        }

        [Fact]
        public async Task N2_a_batch_lpn_split_puts_received_loose_stock_of_a_move_order_on_new_pallets_and_keeps_a_line_whose_stock_is_held()
        {
            NumberRule("INV_MOVE", "MV");
            NumberRule("INV_HOLD", "HD");
            await SysCodes(host.Client, "MoveStatus", 10, 20, 30, 40, 50, 60, 70, 150);
            // Loose stock (no pallet) of two SKUs received by the inbound jobs onto the dock, to the location by a move
            // order of two lines; the second SKU's stock is then held.
            var goods = NewGoodsOfTwo(palletized: false);
            await Post(host.Client, "ReceiptReceivingAppService/Receiving", new { receiptId = await Arrived(host.Client, goods, (goods.Sku, 10m), (goods.Sku2, 4m)) });
            // The hold below takes stock[1] as the second SKU's line, so this ORDER BY relies on
            // goods.Sku sorting before goods.Sku2.
            var stock = Rows("SELECT SKU_ID, LOT, KEY_LOT, LPN_ID, CASE_ID FROM inv_lot_loc_lpn_case WHERE OWNER_ID = @o ORDER BY SKU_ID", new { o = goods.Owner });
            var moveId = Key("MV");
            await Post(host.Client, "InvMoveServiceNew", new object[] { new { method = "Create", args = new { dto = new { MOVE_ID = moveId, OWNER_ID = goods.Owner } } },
                new { method = "CreateDetails", args = new { dtos = stock.Select(l => new { OWNER_ID = goods.Owner, SKU_ID = l["SKU_ID"], LOT = l["LOT"], LOC = goods.Dock, LPN_ID = l["LPN_ID"], CASE_ID = l["CASE_ID"], TO_LOC = goods.Loc, MOVE_QTY = l["SKU_ID"].Equals(goods.Sku) ? 10m : 4m }) } } });
            // All 4 of the second SKU are held, so its move line has no available stock when the
            // split runs.
            await Post(host.Client, "SCM.WMS7.Service.InvInfoService/ExecuteHold", new { invHoldList = new[] { new { OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = goods.Sku2, LOT = stock[1]["LOT"], KEY_LOT = stock[1]["KEY_LOT"], LOC = goods.Dock, LPN_ID = stock[1]["LPN_ID"], CASE_ID = stock[1]["CASE_ID"], HOLD_QTY = 4, HOLD_REASON_SC = "QC" } } });

            // SetData loads the move order, so it must come before BatchSplitLpn on the same
            // instance. lpnQty 4 is the most each new pallet takes.
            await Post(host.Client, "InvMoveService", new object[] { new { method = "SetData", args = new { moveid = moveId } }, new { method = "BatchSplitLpn", args = new { lpnQty = 4m } } });

            var lines = Rows("SELECT LINE_ID, SKU_ID, MOVE_QTY, TO_LPN_ID FROM inv_move_detail WHERE MOVE_ID = @moveId ORDER BY LINE_ID", new { moveId });
            Assert.Equal(new[] { (2m, goods.Sku2, 4m), (3m, goods.Sku, 4m), (4m, goods.Sku, 4m), (5m, goods.Sku, 2m) }, lines.Select(l => (Dec(l["LINE_ID"]), (string)l["SKU_ID"], Dec(l["MOVE_QTY"]))));
            // Each of the three split lines gets its own new target LPN. These are the only
            // distinct TO_LPN_IDs starting with "LP".
            Assert.Equal(3, lines.Select(l => (string)l["TO_LPN_ID"]).Where(l => l.StartsWith("LP")).Distinct().Count());
        }

        [Fact]
        public async Task N2_a_split_move_order_of_received_loose_stock_is_allocated_and_confirmed_in_full_and_its_remainders_go_onto_their_new_lpns()
        {
            NumberRule("INV_MOVE", "MV");
            await SysCodes(host.Client, "MoveStatus", 10, 20, 30, 40, 50, 60, 70, 150);
            var goods = NewGoodsOfTwo(palletized: false);
            await Post(host.Client, "ReceiptReceivingAppService/Receiving", new { receiptId = await Arrived(host.Client, goods, (goods.Sku, 10m), (goods.Sku2, 6m)) });
            var stock = Rows("SELECT SKU_ID, LOT, LPN_ID, CASE_ID FROM inv_lot_loc_lpn_case WHERE OWNER_ID = @o ORDER BY SKU_ID", new { o = goods.Owner });
            var moveId = Key("MV");
            await Post(host.Client, "InvMoveServiceNew", new object[] { new { method = "Create", args = new { dto = new { MOVE_ID = moveId, OWNER_ID = goods.Owner } } },
                new { method = "CreateDetails", args = new { dtos = stock.Select(l => new { OWNER_ID = goods.Owner, SKU_ID = l["SKU_ID"], LOT = l["LOT"], LOC = goods.Dock, LPN_ID = l["LPN_ID"], CASE_ID = l["CASE_ID"], TO_LOC = goods.Loc, MOVE_QTY = l["SKU_ID"].Equals(goods.Sku) ? 10m : 6m }) } } });
            // Split by 4: the first SKU's 10 becomes 4, 4 and 2, and the second SKU's 6 becomes 4
            // and 2.
            await Post(host.Client, "InvMoveService", new object[] { new { method = "SetData", args = new { moveid = moveId } }, new { method = "BatchSplitLpn", args = new { lpnQty = 4m } } });

            // Allocation must come before confirmation; each step must answer IS_OK "Y" for every
            // line.
            foreach (var step in new[] { "AutoAllocateAsPossible", "AutoConfirmAsPossible" })
                Assert.All((JArray)await Post(host.Client, "InvMoveAppService/" + step, new { moveId }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));

            // Confirmed in full, the order reaches 60 and counts 10 + 6 = 16 confirmed, the whole
            // received stock.
            Assert.Equal((60, 16m), Rows("SELECT MOVE_STATUS_SC, TOTAL_CONFIRM_QTY FROM inv_move WHERE MOVE_ID = @moveId", new { moveId }).Select(o => (Convert.ToInt32(o["MOVE_STATUS_SC"]), Dec(o["TOTAL_CONFIRM_QTY"]))).Single());
            // Only the full pallets reach the target: 4 + 4 = 8 of the first SKU and 4 of the
            // second. The two remainders of 2 make up the rest of the 16.
            Assert.Equal(new[] { 8m, 4m }, new[] { OnLoc(goods.Sku, goods.Loc), OnLoc(goods.Sku2, goods.Loc) });
            // Each remainder (2 of each SKU) is moved onto its new LPN in its own location.
            var remainders = Rows("SELECT d.MOVE_STATUS_SC, s.INV_QTY FROM inv_move_detail d JOIN inv_lot_loc_lpn_case s ON s.LPN_ID = d.TO_LPN_ID AND s.LOC = d.TO_LOC WHERE d.MOVE_ID = @moveId AND d.TO_LOC = @dock", new { moveId, dock = goods.Dock });
            Assert.Equal(new[] { (60, 2m), (60, 2m) }, remainders.Select(r => (Convert.ToInt32(r["MOVE_STATUS_SC"]), Dec(r["INV_QTY"]))));
        }

        /// <summary>
        /// InvMoveAppService.AutoAllocateAsPossible allocates a move order of two SKUs received by the inbound jobs: each
        /// line takes its stock (a pick line to the target location), the stock lines and lots hold it as allocated, and the
        /// order is at 20; an unknown move has nothing to allocate. AutoConfirmAsPossible then moves the stock to the target
        /// location: the lines and the order are confirmed (60), the order counting the 10 moved once.
        /// </summary>
        [Fact]
        public async Task N2_a_move_order_of_two_received_skus_is_allocated_from_their_stock_and_confirmed_onto_its_target_and_an_unknown_move_is_refused()
        {
            NumberRule("INV_MOVE", "MV");
            await SysCodes(host.Client, "MoveStatus", 10, 20, 30, 40, 50, 60, 70, 150);
            var goods = NewGoodsOfTwo(palletized: false);
            await Post(host.Client, "ReceiptReceivingAppService/Receiving", new { receiptId = await Arrived(host.Client, goods, (goods.Sku, 10m), (goods.Sku2, 4m)) });
            var stock = Rows("SELECT SKU_ID, LOT, LPN_ID, CASE_ID FROM inv_lot_loc_lpn_case WHERE OWNER_ID = @o ORDER BY SKU_ID", new { o = goods.Owner });
            var moveId = Key("MV");
            await Post(host.Client, "InvMoveServiceNew", new object[] { new { method = "Create", args = new { dto = new { MOVE_ID = moveId, OWNER_ID = goods.Owner } } },
                new { method = "CreateDetails", args = new { dtos = stock.Select(l => new { OWNER_ID = goods.Owner, SKU_ID = l["SKU_ID"], LOT = l["LOT"], LOC = goods.Dock, LPN_ID = l["LPN_ID"], CASE_ID = l["CASE_ID"], TO_LOC = goods.Loc, MOVE_QTY = l["SKU_ID"].Equals(goods.Sku) ? 6m : 4m }) } } });

            Assert.All((JArray)await Post(host.Client, "InvMoveAppService/AutoAllocateAsPossible", new { moveId }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));

            // Allocation reserves stock on the stock lines, ordered by SKU like the move lines: 6
            // and 4.
            Assert.Equal(new[] { 6m, 4m }, Rows("SELECT ALLOCATED_QTY FROM inv_lot_loc_lpn_case WHERE OWNER_ID = @o ORDER BY SKU_ID", new { o = goods.Owner }).Select(l => Dec(l["ALLOCATED_QTY"])));
            Assert.Equal(new[] { 6m, 4m }, stock.Select(l => Dec(Lot((string)l["LOT"])["ALLOCATED_QTY"])));
            var picks = Rows("SELECT SKU_ID, LOC, TO_LOC, MOVE_QTY FROM inv_move_pick_detail WHERE MOVE_ID = @moveId ORDER BY SKU_ID", new { moveId });
            Assert.Equal(new[] { (goods.Sku, goods.Dock, goods.Loc, 6m), (goods.Sku2, goods.Dock, goods.Loc, 4m) }, picks.Select(p => ((string)p["SKU_ID"], (string)p["LOC"], (string)p["TO_LOC"], Dec(p["MOVE_QTY"]))));
            Assert.Equal(20, Convert.ToInt32(Scalar("SELECT MOVE_STATUS_SC FROM inv_move WHERE MOVE_ID = @moveId", new { moveId })));
            // An order id that was never created is not an exception: the call answers a single
            // result with IS_OK "N" and a fixed message.
            var unknown = Assert.Single((JArray)await Post(host.Client, "InvMoveAppService/AutoAllocateAsPossible", new { moveId = Key("MV") }));
            Assert.Equal(("N", "没有需要处理的信息"), ((string)unknown["IS_OK"], (string)unknown["ERROR_MSG"]));

            Assert.All((JArray)await Post(host.Client, "InvMoveAppService/AutoConfirmAsPossible", new { moveId }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));

            // Worked: the dock keeps 10 - 6 = 4 of the first SKU and 4 - 4 = 0 of the second, and
            // the target location receives 6 and 4.
            Assert.Equal(new[] { 4m, 0m, 6m, 4m }, new[] { OnLoc(goods.Sku, goods.Dock), OnLoc(goods.Sku2, goods.Dock), OnLoc(goods.Sku, goods.Loc), OnLoc(goods.Sku2, goods.Loc) });
            // Confirmation releases the allocation held on the lots, back to 0.
            Assert.Equal(new[] { 0m, 0m }, stock.Select(l => Dec(Lot((string)l["LOT"])["ALLOCATED_QTY"])));
            Assert.Equal(new[] { (60, 6m, 0m), (60, 4m, 0m) }, Rows("SELECT MOVE_STATUS_SC, MOVE_CONFIRM_QTY, MOVE_ALLOCATED_QTY FROM inv_move_detail WHERE MOVE_ID = @moveId ORDER BY SKU_ID", new { moveId })
                .Select(l => (Convert.ToInt32(l["MOVE_STATUS_SC"]), Dec(l["MOVE_CONFIRM_QTY"]), Dec(l["MOVE_ALLOCATED_QTY"]))));
            var order = Rows("SELECT MOVE_STATUS_SC, TOTAL_MOVE_QTY, TOTAL_CONFIRM_QTY FROM inv_move WHERE MOVE_ID = @moveId", new { moveId })[0];
            // TOTAL_MOVE_QTY and TOTAL_CONFIRM_QTY are both 6 + 4 = 10, so confirmation does not
            // add the moved quantity to the order total a second time.
            Assert.Equal((60, 10m, 10m), (Convert.ToInt32(order["MOVE_STATUS_SC"]), Dec(order["TOTAL_MOVE_QTY"]), Dec(order["TOTAL_CONFIRM_QTY"])));
        }

        /// <summary>
        /// BaseInfoService.MoveByLPN moves a put-away pallet's stock to another location: a part, or all of it with 0 (its rows'
        /// usable quantity is their available one); more than the pallet holds is refused.
        /// </summary>
        [Fact]
        public async Task N2_a_move_by_lpn_takes_part_or_all_of_a_put_away_pallet_to_another_location_and_more_than_it_holds_is_refused()
        {
            NumberRule("INV_MOVE", "MV");
            await SysCodes(host.Client, "MoveStatus", 10, 20, 30, 40, 50, 60, 70, 150);
            var goods = NewGoodsOfTwo();
            PutawayRule(goods);
            // The put-away rule must exist before the stock is put away, so the put-away places it
            // on pallets at goods.Loc.
            await PutAwayStock(host.Client, goods);
            // The pallets holding 2 are listed by SKU. As the assertions below expect, [0] and [1]
            // hold the first SKU and [2] holds the second.
            var pallets = Rows("SELECT LPN_ID FROM inv_lot_loc_lpn_case WHERE OWNER_ID = @o AND INV_QTY = 2 ORDER BY SKU_ID", new { o = goods.Owner }).Select(p => (string)p["LPN_ID"]).ToList();
            object Move(string lpn, decimal qty) => new { fromlpnid = lpn, tolpnid = "", toloc = goods.Dock, qty };

            // Moving 1 from pallets[0] leaves 4 - 1 = 3 of the first SKU at the location.
            await Post(host.Client, "BaseInfoService/MoveByLPN", Move(pallets[0], 1));
            // A quantity of 0 moves the whole pallet, so both of pallets[2]'s 2 units go to the
            // dock and 1 of the second SKU stays at the location.
            await Post(host.Client, "BaseInfoService/MoveByLPN", Move(pallets[2], 0));

            Assert.Equal(new[] { 1m, 2m, 3m, 1m }, new[] { OnLoc(goods.Sku, goods.Dock), OnLoc(goods.Sku2, goods.Dock), OnLoc(goods.Sku, goods.Loc), OnLoc(goods.Sku2, goods.Loc) });
            // pallets[1] holds 2, so a move of 5 is refused, and the location's 3 of the first SKU
            // stays unchanged.
            Assert.False((await TryPost(host.Client, "BaseInfoService/MoveByLPN", Move(pallets[1], 5))).ok);
            Assert.Equal(3m, OnLoc(goods.Sku, goods.Loc));
        }

        /// <summary>
        /// BaseInfoService.ExecCancelOrderPutaway sends part of an allocated move line to another location: that part goes onto a new
        /// line, takes picks of its quantity and is confirmed there; the line keeps picks of only what it still moves.
        /// </summary>
        [Fact]
        public async Task N2_part_of_an_allocated_move_line_sent_elsewhere_takes_its_picks_along_and_the_line_keeps_picks_of_the_rest()
        {
            NumberRule("INV_MOVE", "MV");
            await SysCodes(host.Client, "MoveStatus", 10, 20, 30, 40, 50, 60, 70, 150);
            var goods = NewGoodsOfTwo(palletized: false);
            // Arrived is given no lines, so its default receipt is received in full. The
            // single-stock-line read below relies on this leaving one line of the first SKU.
            var receiptId = await Arrived(host.Client, goods);
            Assert.All((JArray)await Post(host.Client, "ReceiptReceivingAppService/AutoReceivingAsPossible", new { receiptId }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            var stock = Rows("SELECT LOT, KEY_LOT, LPN_ID, CASE_ID FROM inv_lot_loc_lpn_case WHERE SKU_ID = @s", new { s = goods.Sku }).Single();
            // SaveInvMove creates only the header. Its id is read back by owner because the owner
            // is fresh and has no other move.
            await Post(host.Client, "SCM.WMS7.Service.InvInfoService/SaveInvMove", new { InvModelDto = new { OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, MOVE_TYPE_SC = "Normal" } });
            var moveId = (string)Scalar("SELECT MOVE_ID FROM inv_move WHERE OWNER_ID = @o", new { o = goods.Owner });
            await Post(host.Client, "SCM.WMS7.Service.InvInfoService/SaveInvMoveInfo", new
            {
                operation = "New", allocation = "N",
                invMoveDetailList = new[] { new { MOVE_ID = moveId, OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = goods.Sku, PACK_ID = goods.Pack, LOC = goods.Dock, LPN_ID = stock["LPN_ID"], CASE_ID = stock["CASE_ID"], LOT = stock["LOT"], KEY_LOT = stock["KEY_LOT"], MOVE_QTY = 4, TO_LOC = goods.Loc } }
            });
            // The line of 4 is allocated from picks of 1, 1 and 2.
            var allocated = Assert.Single((JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/ManualAllocate", new { moveid = moveId, lineid = "1",
                pickList = new[] { 1m, 1m, 2m }.Select(q => new { OWNER_ID = goods.Owner, SKU_ID = goods.Sku, LOT = stock["LOT"], LOC = goods.Dock, LPN_ID = stock["LPN_ID"], CASE_ID = stock["CASE_ID"], ALLOCATED_QTY = q }) }));
            Assert.True((string)allocated["IS_OK"] == "Y", (string)allocated["ERROR_MSG"]);
            // NewGoods is called only to get a location that no stock of this owner uses yet.
            var other = NewGoods().Loc;

            // qty is sent as the string "3". The answer is itself a JSON string, with EXEC_RESULT
            // in place of IS_OK.
            var result = JObject.Parse((string)await Post(host.Client, "BaseInfoService/ExecCancelOrderPutaway", new { moveId, lineId = "1", skuId = goods.Sku, toLoc = other, qty = "3" }));

            Assert.True((string)result["EXEC_RESULT"] == "Y", (string)result["ERROR_MSG"]);
            Assert.Equal(new[] { (1m, 1m), (2m, 3m) }, Rows("SELECT LINE_ID, MOVE_QTY FROM inv_move_detail WHERE MOVE_ID = @moveId ORDER BY LINE_ID", new { moveId }).Select(l => (Dec(l["LINE_ID"]), Dec(l["MOVE_QTY"]))));
            Assert.Equal(new[] { (1m, 1m), (2m, 3m) }, Rows("SELECT LINE_ID, SUM(MOVE_QTY) AS QTY FROM inv_move_pick_detail WHERE MOVE_ID = @moveId GROUP BY LINE_ID ORDER BY LINE_ID", new { moveId }).Select(l => (Dec(l["LINE_ID"]), Dec(l["QTY"]))));
            Assert.Equal((3m, 1m), (OnLoc(goods.Sku, other), OnLoc(goods.Sku, goods.Dock)));
        }

        [Fact]
        public async Task N8_a_standard_template_previews_and_makes_a_task_for_each_of_two_skus_below_their_pick_face_minimum_and_they_are_confirmed_onto_it_in_full_and_short()
        {
            // Tasks, the moves they make and merged tasks each take ids from their own rule, so
            // all three rules must be set.
            NumberRule("REPLENISHMENT", "RP");
            NumberRule("INV_MOVE", "MV");
            NumberRule("REPLENISHMENT_MERGE", "RM");
            await SysCodes(host.Client, "MoveStatus", 10, 20, 30, 40, 50, 60, 70, 150);
            var goods = NewGoodsOfTwo();
            // Storage (the goods' location) holds 20 and 15; the empty pick face (its dock) keeps each SKU between 2 and 8 / 6.
            Exec("UPDATE location SET LOC_USAGE_SC = CASE LOC WHEN @pick THEN 'PICK_LOC' ELSE 'AccountLoc' END WHERE LOC IN (@pick, @store)", new { pick = goods.Dock, store = goods.Loc });
            NewStock(goods, 20, Key("LPN"));
            NewStock(new Goods { Owner = goods.Owner, Sku = goods.Sku2, Pack = goods.Pack, Loc = goods.Loc }, 15, Key("LPN"));
            Exec("UPDATE lot_attribute SET SKU_PROPERTY = 'OK' WHERE OWNER_ID = @o", new { o = goods.Owner });
            // One rule per SKU on the pick face, with minimum 2 and maximum 8 or 6. The face
            // starts empty, so 0 < 2 puts both SKUs below their minimum.
            foreach (var (sku, max) in new[] { (goods.Sku, 8), (goods.Sku2, 6) })
                Exec("INSERT INTO sku_replenishment (OWNER_ID, SKU_ID, SKU_OWNER_ID, LINE_ID, LOC, LOC_MIN_QTY, LOC_MAX_QTY, FROM_LOC_USAGE, TO_LOC_USAGE, IS_ACTIVE, UOM_ID, REPLENISHMEN_LEVEL, WH_ID)"
                     + " VALUES (@o, @s, @o, 1, @pick, 2, @max, 'AccountLoc', 'PICK_LOC', 'Y', 'EA', '1', @wh)", new { o = goods.Owner, s = sku, pick = goods.Dock, max, wh = Warehouse });
            var template = Key("RT");
            Exec("INSERT INTO replenishment_template (REPLENISHMENT_TEMPLATE_ID, REPLENISHMENT_TEMPLATE_NAME, REPLENISHMENT_MODE, REPLENISHMENT_TYPE, OWNER_ID, IS_ACTIVE, WH_ID) VALUES (@template, @template, 'STD', 'PACK', @o, 'Y', @wh)",
                new { template, o = goods.Owner, wh = Warehouse });

            // The preview on its own route fills each pick face to its maximum, as the template's tasks will.
            var preview = (JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/PreViewReplenishment", new
            {
                seachParameters = new { QueryModel = new { Items = new object[0] }, PageInfo = new { CurrentPage = 1, PageSize = 10 } },
                Reptemplateid = template,
                LogList = new string[0]
            });
            // The face is empty, so each preview fills it from 0 to its maximum: 8 - 0 = 8 and 6 -
            // 0 = 6.
            Assert.Equal(new[] { (goods.Sku, 8m), (goods.Sku2, 6m) }, preview.Select(l => ((string)l["SKU_ID"], (decimal)l["REP_TASK_QTY"])).OrderBy(l => l.Item1));

            await Post(host.Client, "SCM.WMS7.Service.InvInfoService/ExecReplenishment", new { reptemplateids = template });

            // One new task a SKU, from storage to the pick face, for at least what fills it to its maximum and at most what storage holds.
            var tasks = Rows("SELECT SKU_ID, FROM_LOC, TO_LOC, REP_QTY, REPLENISHMENT_STATUS_SC FROM replenishment WHERE REPLENISHMENT_TEMPLATE_ID = @template ORDER BY SKU_ID", new { template });
            Assert.Equal(new[] { goods.Sku, goods.Sku2 }, tasks.Select(t => (string)t["SKU_ID"]));
            Assert.All(tasks, t => Assert.Equal((goods.Loc, goods.Dock, "10"), ((string)t["FROM_LOC"], (string)t["TO_LOC"], (string)t["REPLENISHMENT_STATUS_SC"])));
            // Storage holds 20 and 15, so each task's quantity must lie between the pick face's
            // maximum and what storage holds.
            Assert.InRange(Dec(tasks[0]["REP_QTY"]), 8m, 20m);
            Assert.InRange(Dec(tasks[1]["REP_QTY"]), 6m, 15m);

            // Confirmed, the first task in full and the second short by 2, each moves what is confirmed onto the pick face
            // (its move confirmed in the background) and is completed with that quantity confirmed and no difference left;
            // the short one's unconfirmed 2 is split into a new assigned task.
            var ids = Rows("SELECT REPLENISHMENT_ID FROM replenishment WHERE REPLENISHMENT_TEMPLATE_ID = @template ORDER BY SKU_ID", new { template }).Select(t => t["REPLENISHMENT_ID"]).ToList();
            // The first task is confirmed as it stands. The second is confirmed at its quantity
            // minus 2, leaving 2 unconfirmed.
            var confirmed = new[] { Dec(tasks[0]["REP_QTY"]), Dec(tasks[1]["REP_QTY"]) - 2 };
            // Without repqty the task is confirmed for its whole REP_QTY. The second call passes
            // the short quantity explicitly.
            await Post(host.Client, "SCM.WMS7.Service.InvInfoService/ReplenishmentConfirm", new { keyValues = new[] { ids[0] } });
            await Post(host.Client, "SCM.WMS7.Service.InvInfoService/ReplenishmentConfirm", new { keyValues = new[] { ids[1] }, repqty = confirmed[1] });
            // The moves are confirmed in the background, so the test polls the pick face up to 50
            // times 200 ms (10 s) until it holds the confirmed sum.
            for (var i = 0; i < 50 && OnLoc(goods.Sku, goods.Dock) + OnLoc(goods.Sku2, goods.Dock) < confirmed.Sum(); i++)
                await Task.Delay(200);
            Assert.Equal(confirmed, new[] { OnLoc(goods.Sku, goods.Dock), OnLoc(goods.Sku2, goods.Dock) });
            // Rows are sorted by SKU and then REPLENISHMENT_ID. The split-off task of 2, status
            // "20" with nothing confirmed, is expected last, which relies on the second SKU
            // sorting last and the new id sorting after the one it came from.
            Assert.Equal(confirmed.Select(q => (q, q, 0m, "40", "admin")).Append((2m, 0m, 0m, "20", "admin")), Rows("SELECT REP_QTY, REP_CONFIRM_QTY, COMPLETED_DIFFERENCE, REPLENISHMENT_STATUS_SC, EXECUTE_BY FROM replenishment WHERE REPLENISHMENT_TEMPLATE_ID = @template ORDER BY SKU_ID, REPLENISHMENT_ID", new { template })
                .Select(t => (Dec(t["REP_QTY"]), Dec(t["REP_CONFIRM_QTY"]), Dec(t["COMPLETED_DIFFERENCE"]), (string)t["REPLENISHMENT_STATUS_SC"], (string)t["EXECUTE_BY"])));
        }

        [Fact]
        public async Task N3_a_transfer_turns_part_of_a_stock_line_into_a_new_lot_with_the_new_attribute_and_more_than_stock_is_refused()
        {
            NumberRule("INV_TRANSFER", "TF");
            ReceivingRules();
            // The transfer statuses used by the service (10, 20, 60, 150) must exist as codes
            // before a transfer is saved.
            await SysCodes(host.Client, "TransferStatus", 10, 20, 60, 150);
            var (goods, lot, lpn) = NewStockLine(10);
            // Order builds a one-line transfer from the stock line into a lot with LOT_ATTR01 "B".
            // Only its quantity varies between calls.
            object Order(decimal qty) => new
            {
                OWNER_ID = goods.Owner,
                InvTransferDetails = new[] { new { OWNER_ID = goods.Owner, SKU_ID = goods.Sku, FROM_LOT = lot, FROM_LOC = goods.Loc, FROM_LPN_ID = lpn, FROM_CASE_ID = "*", TO_LOT_ATTR01 = "B", TRANSFER_QTY = qty, TRANSFER_ALLOCATED_QTY = 0m, TRANSFER_CONFIRM_QTY = 0m } }
            };

            // OnekeyConfirm saves, allocates and confirms in one call: 4 of the 10 leave the line,
            // leaving 10 - 4 = 6.
            await Post(host.Client, "InvTransferAppService/OnekeyConfirm", Order(4));

            Assert.Equal(6m, Dec(Line(lot, goods.Loc, lpn)["INV_QTY"]));
            // The converted stock stays on the same LPN under a different lot, which is how the
            // new lot is found here.
            var converted = Assert.Single(Rows("SELECT s.INV_QTY, a.LOT_ATTR01 FROM inv_lot_loc_lpn_case s JOIN lot_attribute a ON a.LOT = s.LOT WHERE s.LPN_ID = @lpn AND s.LOT <> @lot", new { lpn, lot }));
            Assert.Equal(4m, Dec(converted["INV_QTY"]));
            Assert.Equal("B", converted["LOT_ATTR01"]);
            Assert.Equal(60, Convert.ToInt32(Scalar("SELECT TRANSFER_STATUS_SC FROM inv_transfer WHERE OWNER_ID = @o", new { o = goods.Owner })));
            // A transfer of 7 exceeds the 6 left, so it is refused with code
            // InvTransferServiceNew_00005 and the line keeps 6.
            var refused = await TryPost(host.Client, "InvTransferAppService/OnekeyConfirm", Order(7));
            Assert.False(refused.ok);
            Assert.Contains("InvTransferServiceNew_00005", refused.text);
            Assert.Equal(6m, Dec(Line(lot, goods.Loc, lpn)["INV_QTY"]));
        }

        [Fact]
        public async Task N3_cancelling_one_pick_of_a_two_line_transfers_allocation_leaves_the_other_line_allocated()
        {
            NumberRule("INV_TRANSFER", "TF");
            ReceivingRules();
            await SysCodes(host.Client, "TransferStatus", 10, 20, 60, 150);
            var (goods, lot, lpn) = NewStockLine(10);
            var lpn2 = Key("LPN");
            var lot2 = NewStock(goods, 10, lpn2);
            object Detail(string l, string p) => new { OWNER_ID = goods.Owner, SKU_ID = goods.Sku, FROM_LOT = l, FROM_LOC = goods.Loc, FROM_LPN_ID = p, FROM_CASE_ID = "*", TO_LOT_ATTR01 = "B", TRANSFER_QTY = 4m, TRANSFER_ALLOCATED_QTY = 0m, TRANSFER_CONFIRM_QTY = 0m };
            // OnekeyAllocate allocates 4 from each of the two lines of 10 without confirming
            // either.
            await Post(host.Client, "InvTransferAppService/OnekeyAllocate", new { OWNER_ID = goods.Owner, InvTransferDetails = new[] { Detail(lot, lpn), Detail(lot2, lpn2) } });
            var id = (string)Scalar("SELECT TRANSFER_ID FROM inv_transfer WHERE OWNER_ID = @o", new { o = goods.Owner });
            // The pick of the first LPN is chosen by its GUID, so only that pick is cancelled.
            var pick = (string)Scalar("SELECT GUID FROM inv_transfer_pick_detail WHERE TRANSFER_ID = @id AND LPN_ID = @lpn", new { id, lpn });

            await Post(host.Client, "InvTransferAppService/CancelTransferAllocateAsPossible", new { invTransferId = id, pickIds = new[] { pick } });

            // Lines are read in LINE_ID order: the first line's 4 is released to 0 and the second
            // keeps its 4.
            Assert.Equal(new[] { 0m, 4m }, Rows("SELECT TRANSFER_ALLOCATED_QTY FROM inv_transfer_detail WHERE TRANSFER_ID = @id ORDER BY LINE_ID", new { id }).Select(r => Dec(r["TRANSFER_ALLOCATED_QTY"])));
            Assert.Equal((0m, 4m), (Dec(Line(lot, goods.Loc, lpn)["ALLOCATED_QTY"]), Dec(Line(lot2, goods.Loc, lpn2)["ALLOCATED_QTY"])));
        }

        [Fact]
        public async Task N3_an_rf_transfer_of_two_received_lines_is_confirmed_and_one_over_a_lines_stock_is_refused()
        {
            NumberRule("INV_TRANSFER", "TF");
            await SysCodes(host.Client, "TransferStatus", 10, 20, 60, 150);
            var goods = NewGoodsOfTwo(palletized: false);
            // 7 and 5 of the two SKUs are received loose onto the dock, which is where the
            // transfer takes them from.
            await Post(host.Client, "ReceiptReceivingAppService/Receiving", new { receiptId = await Arrived(host.Client, goods, (goods.Sku, 7m), (goods.Sku2, 5m)) });
            var stock = Rows("SELECT SKU_ID, LOT, KEY_LOT, LPN_ID, CASE_ID FROM inv_lot_loc_lpn_case WHERE OWNER_ID = @o ORDER BY SKU_ID", new { o = goods.Owner });
            // The first SKU's line transfers qty and the second always 2, both from the dock to
            // goods.Loc under their own LPN and case.
            object Transfer(decimal qty) => new
            {
                data = new { OWNER_ID = goods.Owner, TRANSFER_STATUS_SC = "60", InvTransferDetails = stock.Select(l => new { OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = l["SKU_ID"], FROM_LOT = l["LOT"], FROM_KEY_LOT = l["KEY_LOT"], FROM_LOC = goods.Dock,
                    FROM_LPN_ID = l["LPN_ID"], FROM_CASE_ID = l["CASE_ID"], TO_LOC = goods.Loc, TO_LPN_ID = l["LPN_ID"], TO_CASE_ID = l["CASE_ID"], TO_LOT_ATTR01 = "B", TRANSFER_QTY = l["SKU_ID"].Equals(goods.Sku) ? qty : 2m }) },
                isAllTransfer = false
            };

            // 20 is more than the first SKU's 7, so the call is refused as a whole. The second
            // SKU's line of 2 is not moved either, and the dock keeps 7 and 5.
            var refused = await TryPost(host.Client, "InvTransferService/RFTransfer", Transfer(20));
            Assert.False(refused.ok);
            Assert.Contains("Inventory short", refused.text);
            Assert.Equal(new[] { 7m, 5m }, new[] { OnLoc(goods.Sku, goods.Dock), OnLoc(goods.Sku2, goods.Dock) });
            Assert.All((JArray)await Post(host.Client, "InvTransferService/RFTransfer", Transfer(5)), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            // Worked: the dock keeps 7 - 5 = 2 and 5 - 2 = 3, and goods.Loc receives 5 and 2.
            Assert.Equal(new[] { 2m, 3m, 5m, 2m }, new[] { OnLoc(goods.Sku, goods.Dock), OnLoc(goods.Sku2, goods.Dock), OnLoc(goods.Sku, goods.Loc), OnLoc(goods.Sku2, goods.Loc) });
        }

        [Fact]
        public async Task O3_an_order_is_allocated_from_stock_and_its_pick_line_holds_the_quantity()
        {
            var data = await OutboundData.Create(host);
            var orderId = await data.CreateOrder(4);
            // The order asks for 4 and StockFor puts a line of 10 in place, so the allocation
            // takes part of one line.
            var (loc, lot, lpn) = StockFor(data, 10);

            var allocated = Assert.Single((JArray)await Post(host.Client, "AllocationAppService/AutoAllocateAsPossible", new { shippingOrderId = orderId }));

            Assert.True((string)allocated["IS_OK"] == "Y", (string)allocated["ERROR_MSG"]);
            Assert.Equal(4m, Dec(Line(lot, loc, lpn)["ALLOCATED_QTY"]));
            var pick = Assert.Single(Rows("SELECT LOT, LOC, ALLOCATED_QTY FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @orderId", new { orderId }));
            Assert.Equal(lot, pick["LOT"]);
            Assert.Equal(4m, Dec(pick["ALLOCATED_QTY"]));
            // Status 20 here is the allocated state the order reaches after the allocation.
            Assert.Equal(20, Convert.ToInt32(Scalar("SELECT ORDER_STATUS_SC FROM shipping_order WHERE SHIPPING_ORDER_ID = @orderId", new { orderId })));
        }

        [Fact]
        public async Task K17_jalrotor_replenishment_board_lists_each_open_task_with_its_sku_whole_quantity_locations_and_status()
        {
            var goods = NewGoodsOfTwo();
            // The quantities are decimal on purpose: 4.5 shows what the board does with a
            // fraction. Status 10 and 20 give one task of each.
            var tasks = new[] { (id: Key("RP"), sku: goods.Sku, lpn: Key("LPN"), qty: 4.5m, status: "10"), (id: Key("RP"), sku: goods.Sku2, lpn: Key("LPN"), qty: 3m, status: "20") };
            foreach (var t in tasks)
                Exec("INSERT INTO replenishment (REPLENISHMENT_ID, OWNER_ID, SKU_OWNER_ID, SKU_ID, SKU_NAME, FROM_LOC, FROM_LPN_ID, TO_LOC, REP_QTY, REP_TASK_QTY, REPLENISHMENT_STATUS_SC, ASSIGN_BY, CREATED_DATE, WH_ID)"
                     + " VALUES (@id, @o, @o, @s, @s, @from, @lpn, @to, @qty, @qty, @status, 'admin', NOW(), @wh)",
                    new { t.id, o = goods.Owner, s = t.sku, from = goods.Loc, t.lpn, to = goods.Dock, t.qty, t.status, wh = Warehouse });

            // Other tests share the replenishment table, so the answer is narrowed to this test's
            // two ids and sorted by SKU.
            var board = ((JArray)await Post(host.Client, "JALROTORService/GetReplenishmentData", new { }))
                .Where(r => tasks.Any(t => t.id == (string)r["REPLENISHMENT_ID"])).OrderBy(r => (string)r["SKU_ID"]).ToList();

            Assert.Equal(tasks.Select(t => (t.sku, t.lpn)), board.Select(r => ((string)r["SKU_ID"], (string)r["FROM_LPN_ID"])));
            // 4.5 comes back as 4, so the board gives whole quantities.
            Assert.Equal(new[] { 4m, 3m }, board.Select(r => (decimal)r["REP_TASK_QTY"]));
            // The board shows the status's label (its query's CASE: 10 open, 20 assigned).
            Assert.Equal(new[] { "开放", "已指派" }, board.Select(r => (string)r["REPLENISHMENT_STATUS_SC"]));
            Assert.All(board, r => Assert.Equal((goods.Loc, goods.Dock, "admin"), ((string)r["FROM_LOC"], (string)r["TO_LOC"], (string)r["ASSIGN_BY"])));
        }
    

        [Fact]
        public async Task N1_the_stock_search_answers_each_lines_pack_receipt_and_vendor_from_its_lot()
        {
            var goods = NewGoodsOfTwo();
            var (lpn, lpn2) = (Key("LPN"), Key("LPN"));
            var lot = NewStock(goods, 10, lpn);
            var lot2 = NewStock(new Goods { Owner = goods.Owner, Sku = goods.Sku2, Pack = goods.Pack, Loc = goods.Loc }, 6, lpn2);
            // Each lot's receipt and vendor become "R" and "V" followed by the lot, so the
            // search's answer can be traced back to its lot.
            Exec("UPDATE lot_attribute SET RECEIPT_ID = CONCAT('R', LOT), VENDOR_ID = CONCAT('V', LOT) WHERE LOT IN (@lot, @lot2)", new { lot, lot2 });

            // Sorted by INV_QTY descending, the line of 10 comes before the line of 6, which gives
            // the order expected below.
            var lines = (JArray)await Post(host.Client, "BaseInfoService/GetInventoryListByQuery", new
            {
                queryparameters = new { QueryModel = new { Items = new[] { new { Field = "OWNER_ID", Method = "Equal", Value = goods.Owner } } }, PageInfo = new { CurrentPage = 1, PageSize = 10, SortField = "INV_QTY", SortDirection = "DESC" } }
            });

            Assert.Equal(new[] { (goods.Sku, goods.Pack, "R" + lot, "V" + lot), (goods.Sku2, goods.Pack, "R" + lot2, "V" + lot2) },
                lines.Select(l => ((string)l["SKU_ID"], (string)l["PACK_ID"], (string)l["RECEIPT_ID"], (string)l["VENDOR_ID"])));
        }

        [Fact]
        public async Task N2_two_move_orders_allocated_in_one_call_answer_each_orders_line_and_are_both_allocated()
        {
            NumberRule("INV_MOVE", "MV");
            await SysCodes(host.Client, "MoveStatus", 10, 20, 30, 40, 50, 60, 70, 150);
            var goods = NewGoodsOfTwo(palletized: false);
            await Post(host.Client, "ReceiptReceivingAppService/Receiving", new { receiptId = await Arrived(host.Client, goods, (goods.Sku, 10m), (goods.Sku2, 4m)) });
            var stock = Rows("SELECT SKU_ID, LOT, LPN_ID, CASE_ID FROM inv_lot_loc_lpn_case WHERE OWNER_ID = @o ORDER BY SKU_ID", new { o = goods.Owner });
            // One move order a SKU, of one line each.
            var moveIds = stock.Select(_ => Key("MV")).ToList();
            foreach (var (l, moveId) in stock.Zip(moveIds))
                await Post(host.Client, "InvMoveServiceNew", new object[] { new { method = "Create", args = new { dto = new { MOVE_ID = moveId, OWNER_ID = goods.Owner } } },
                    new { method = "CreateDetails", args = new { dtos = new[] { new { OWNER_ID = goods.Owner, SKU_ID = l["SKU_ID"], LOT = l["LOT"], LOC = goods.Dock, LPN_ID = l["LPN_ID"], CASE_ID = l["CASE_ID"], TO_LOC = goods.Loc, MOVE_QTY = l["SKU_ID"].Equals(goods.Sku) ? 6m : 4m } } } } });

            // Both orders are allocated in a single call, and the answer holds results for both
            // orders' lines.
            var results = (JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/Allocate", new { moveids = moveIds });

            // Each order's line is answered, not only the last order's.
            Assert.All(results, r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            // Answers with a DATA_LINE_ID are line answers. Their DATA_ID must name each order
            // exactly once, in any order, since the OrderBy puts them back in moveIds order.
            Assert.Equal(moveIds, results.Where(r => !string.IsNullOrEmpty((string)r["DATA_LINE_ID"])).Select(r => (string)r["DATA_ID"]).OrderBy(m => moveIds.IndexOf(m)));
            Assert.All(moveIds, moveId => Assert.Equal(20, Convert.ToInt32(Scalar("SELECT MOVE_STATUS_SC FROM inv_move WHERE MOVE_ID = @moveId", new { moveId }))));
            // Worked: 6 of the first SKU's 10 and all 4 of the second are now allocated on their
            // stock lines.
            Assert.Equal(new[] { 6m, 4m }, Rows("SELECT ALLOCATED_QTY FROM inv_lot_loc_lpn_case WHERE OWNER_ID = @o ORDER BY SKU_ID", new { o = goods.Owner }).Select(l => Dec(l["ALLOCATED_QTY"])));
        }


        /// <summary>
        /// InvMoveServiceNew.CreateDetails keeps a line's unit and pack quantity and stores the pack's each (EA) as its
        /// base unit: a line given in pallets (PL, 2 each) and one in eaches both have EA as their base unit.
        /// </summary>
        [Fact]
        public async Task N2_move_lines_given_in_pallets_and_in_eaches_both_keep_the_each_as_their_base_unit()
        {
            NumberRule("INV_MOVE", "MV");
            await SysCodes(host.Client, "MoveStatus", 10, 20, 30, 40, 50, 60, 70, 150);
            var goods = NewGoodsOfTwo();
            var moveId = Key("MV");
            // The lines name no lot or LPN; CreateDetails stores them only with their unit and
            // quantity.
            object MoveLine(string sku, string uom, decimal qty) => new { OWNER_ID = goods.Owner, SKU_ID = sku, PACK_ID = goods.Pack, UOM_ID = uom, LOC = goods.Loc, TO_LOC = goods.Dock, MOVE_QTY = qty };

            await Post(host.Client, "InvMoveServiceNew", new object[] { new { method = "Create", args = new { dto = new { MOVE_ID = moveId, OWNER_ID = goods.Owner } } },
                new { method = "CreateDetails", args = new { dtos = new[] { MoveLine(goods.Sku, "PL", 4m), MoveLine(goods.Sku2, "EA", 3m) } } } });

            // Worked: the PL line keeps PL with a PACK_QTY of 2 each, the EA line keeps EA with 1,
            // and both store EA as their base unit.
            Assert.Equal(new[] { (goods.Sku, "PL", "EA", 2m), (goods.Sku2, "EA", "EA", 1m) }, Rows("SELECT SKU_ID, UOM_ID, EA_UOM_ID, PACK_QTY FROM inv_move_detail WHERE MOVE_ID = @moveId ORDER BY LINE_ID", new { moveId })
                .Select(l => ((string)l["SKU_ID"], (string)l["UOM_ID"], (string)l["EA_UOM_ID"], Dec(l["PACK_QTY"]))));
        }

        /// <summary>
        /// InvMoveService.ManualAllocate refuses stock that already sits on the line's target location, LPN and case (it
        /// would move onto itself), and allocates the line from stock elsewhere: a pick of 4 from the dock to the target.
        /// </summary>
        [Fact]
        public async Task N2_a_manual_move_allocation_of_stock_already_on_the_lines_target_is_refused_and_stock_elsewhere_is_allocated()
        {
            NumberRule("INV_MOVE", "MV");
            await SysCodes(host.Client, "MoveStatus", 10, 20, 30, 40, 50, 60, 70, 150);
            var (goods, lot, lpn) = NewStockLine(10);
            var dockLpn = Key("LPN");
            // Stock of 5 on a new LPN at the dock gives the line a source other than its own
            // target.
            var dockLot = NewStock(new Goods { Owner = goods.Owner, Sku = goods.Sku, Pack = goods.Pack, Loc = goods.Dock }, 5, dockLpn);
            await Post(host.Client, "SCM.WMS7.Service.InvInfoService/SaveInvMove", new { InvModelDto = new { OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, MOVE_TYPE_SC = "Normal" } });
            var moveId = (string)Scalar("SELECT MOVE_ID FROM inv_move WHERE OWNER_ID = @o", new { o = goods.Owner });
            // The line moves 4 from the dock LPN to goods.Loc onto lpn, so the first stock line
            // sits exactly on its target.
            await Post(host.Client, "SCM.WMS7.Service.InvInfoService/SaveInvMoveInfo", new
            {
                operation = "New", allocation = "N",
                invMoveDetailList = new[] { new { MOVE_ID = moveId, OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = goods.Sku, PACK_ID = goods.Pack, LOC = goods.Dock, LPN_ID = dockLpn, CASE_ID = "*", LOT = dockLot, KEY_LOT = "K" + dockLot, MOVE_QTY = 4, TO_LOC = goods.Loc, TO_LPN_ID = lpn, TO_CASE_ID = "*" } }
            });
            // Allocate runs SetData and ManualAllocate on one instance, with a single pick of 4
            // from the given lot, location and LPN. The single answer is returned.
            async Task<JToken> Allocate(string l, string loc, string p) => Assert.Single((JArray)await Post(host.Client, "InvMoveService", new object[] { new { method = "SetData", args = new { moveid = moveId } },
                new { method = "ManualAllocate", args = new { moveid = moveId, lineid = "1", pickList = new[] { new { OWNER_ID = goods.Owner, SKU_ID = goods.Sku, LOT = l, KEY_LOT = "K" + l, LOC = loc, LPN_ID = p, CASE_ID = "*", ALLOCATED_QTY = 4m } } } } }));

            var refused = await Allocate(lot, goods.Loc, lpn);

            // The pick from the stock already at the line's target location, LPN and case is
            // refused with code InvMoveService_00002.
            Assert.Equal(("N", "InvMoveService_00002"), ((string)refused["IS_OK"], (string)refused["ERROR_MSG"]));
            Assert.Equal(0, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM inv_move_pick_detail WHERE MOVE_ID = @moveId", new { moveId })));
            // The refusal writes nothing: no pick row, and no allocation on the target's stock
            // line.
            Assert.Equal(0m, Dec(Line(lot, goods.Loc, lpn)["ALLOCATED_QTY"]));
            var allocated = await Allocate(dockLot, goods.Dock, dockLpn);
            Assert.True((string)allocated["IS_OK"] == "Y", (string)allocated["ERROR_MSG"]);
            Assert.Equal((goods.Dock, dockLpn, goods.Loc, lpn, 4m), Rows("SELECT LOC, LPN_ID, TO_LOC, TO_LPN_ID, MOVE_QTY FROM inv_move_pick_detail WHERE MOVE_ID = @moveId", new { moveId })
                .Select(p => ((string)p["LOC"], (string)p["LPN_ID"], (string)p["TO_LOC"], (string)p["TO_LPN_ID"], Dec(p["MOVE_QTY"]))).Single());
            // The allocated 4 is reserved on the dock stock line, which holds 5.
            Assert.Equal(4m, Dec(Line(dockLot, goods.Dock, dockLpn)["ALLOCATED_QTY"]));
        }

        /// <summary>
        /// Two allocated move orders confirmed in one call (InvInfoService.Confirm) answer each order's line, not only the
        /// last order's, and both are confirmed onto their target location.
        /// </summary>
        [Fact]
        public async Task N2_two_move_orders_confirmed_in_one_call_answer_each_orders_line_and_are_both_confirmed()
        {
            NumberRule("INV_MOVE", "MV");
            await SysCodes(host.Client, "MoveStatus", 10, 20, 30, 40, 50, 60, 70, 150);
            var goods = NewGoodsOfTwo(palletized: false);
            await Post(host.Client, "ReceiptReceivingAppService/Receiving", new { receiptId = await Arrived(host.Client, goods, (goods.Sku, 10m), (goods.Sku2, 4m)) });
            var stock = Rows("SELECT SKU_ID, LOT, LPN_ID, CASE_ID FROM inv_lot_loc_lpn_case WHERE OWNER_ID = @o ORDER BY SKU_ID", new { o = goods.Owner });
            var moveIds = stock.Select(_ => Key("MV")).ToList();
            foreach (var (l, moveId) in stock.Zip(moveIds))
                await Post(host.Client, "InvMoveServiceNew", new object[] { new { method = "Create", args = new { dto = new { MOVE_ID = moveId, OWNER_ID = goods.Owner } } },
                    new { method = "CreateDetails", args = new { dtos = new[] { new { OWNER_ID = goods.Owner, SKU_ID = l["SKU_ID"], LOT = l["LOT"], LOC = goods.Dock, LPN_ID = l["LPN_ID"], CASE_ID = l["CASE_ID"], TO_LOC = goods.Loc, MOVE_QTY = l["SKU_ID"].Equals(goods.Sku) ? 6m : 4m } } } } });
            // Confirm needs allocated orders, so both are allocated in one call first.
            await Post(host.Client, "SCM.WMS7.Service.InvInfoService/Allocate", new { moveids = moveIds });

            var results = (JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/Confirm", new { moveids = moveIds });

            Assert.All(results, r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            // Every answer names one of the two orders, and Distinct must find both, so neither
            // order is missing from the answers.
            Assert.Equal(moveIds, results.Select(r => (string)r["DATA_ID"]).Distinct().OrderBy(m => moveIds.IndexOf(m)));
            Assert.All(moveIds, moveId => Assert.Equal(60, Convert.ToInt32(Scalar("SELECT MOVE_STATUS_SC FROM inv_move WHERE MOVE_ID = @moveId", new { moveId }))));
            // Worked: the 6 and 4 allocated from the dock are now on goods.Loc.
            Assert.Equal(new[] { 6m, 4m }, new[] { OnLoc(goods.Sku, goods.Loc), OnLoc(goods.Sku2, goods.Loc) });
        }
    }
}
