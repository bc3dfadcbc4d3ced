/*
 * Runs the inbound jobs end to end over HTTP and checks each one through the database. A test
 * builds its goods with NewGoodsOfTwo and calls endpoints through host.Client, with Post where
 * success is required and TryPost where a refusal is expected. It then reads the outcome from the
 * warehouse tables with Rows, Scalar and Dec. Most tests reach their starting point with the
 * shared helpers CreateReceipt, Arrived and ReceiveOnPallets, which follow the receipt's order of
 * steps: created, arrived, then received. Some tests first seed rules, SKUs, containers or number
 * generators with Exec, and the endpoints then read those rows. Queries filter by the test's own
 * receipt, owner, order or location keys, so rows left by other tests never count.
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
    /// The inbound jobs (JOBS.md part 2) over HTTP, on receipts of a run-unique owner and SKU; each test
    /// reads the job's effect back from the warehouse database.
    /// </summary>
    [Collection("host")]
    public class InboundJobTests
    {
        /// <summary>
        /// The collection fixture that xUnit hands to every class in the "host" collection. Its
        /// Client is passed to every Post, TryPost and shared helper below, so all HTTP calls in
        /// this class go through one host.
        /// </summary>
        private readonly HostFixture host;

        /// <summary>
        /// xUnit builds a new instance of this class for each test and passes it the same
        /// collection fixture each time, so keeping the reference is all the constructor does.
        /// </summary>
        public InboundJobTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>The receipt's lines in order: the quantity column given and the line status.</summary>
        private static (decimal, int)[] Lines(string receiptId, string qty)
        {
            // qty is spliced into the SQL text as a column name rather than bound as a parameter,
            // so callers pass a receipt_detail column such as RECEIVED_QTY or PALLETIZED_QTY.
            // ORDER BY LINE_ID makes the array index follow line order, which expected arrays like
            // { (4m, 40), (3m, 40) } depend on. Both values are converted, through Dec and
            // Convert.ToInt32, so the tuples compare by value.
            return Rows("SELECT " + qty + " AS QTY, RECEIPT_STATUS_SC FROM receipt_detail WHERE RECEIPT_ID = @receiptId ORDER BY LINE_ID", new { receiptId })
                .Select(l => (Dec(l["QTY"]), Convert.ToInt32(l["RECEIPT_STATUS_SC"]))).ToArray();
        }

        /// <summary>
        /// Takes one receipt through create, header edit, two added lines and close, checking the
        /// totals at each step. It starts as 4 of Sku and 3 of Sku2, 7 in all. The header edit must
        /// leave 7, the added 2 and 1 raise the total to 10, and a second close must be refused.
        /// </summary>
        [Fact]
        public async Task I1_a_receipt_of_two_lines_is_created_edited_given_two_more_lines_and_closed_and_a_closed_one_is_refused()
        {
            // goods carries the Owner, Sku, Sku2, Loc and Dock keys that every later request and
            // query in the test is built from.
            var goods = NewGoodsOfTwo();
            // The returned id keys every query below. The assertions that follow pin what
            // CreateReceipt is expected to make: a header at status 10 with a line of 4 Sku and a
            // line of 3 Sku2.
            var receiptId = await CreateReceipt(host.Client, goods);

            var receipt = Assert.Single(Rows("SELECT OWNER_ID, RECEIPT_STATUS_SC, SKU_COUNT, TOTAL_EXPECTED_QTY FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId }));
            // Assert.Single makes the header query fail if the id matched no row or more than one.
            // SKU_COUNT must be 2, and TOTAL_EXPECTED_QTY must be 4 + 3 = 7.
            Assert.Equal((goods.Owner, 10, 2m, 7m), ((string)receipt["OWNER_ID"], Convert.ToInt32(receipt["RECEIPT_STATUS_SC"]), Dec(receipt["SKU_COUNT"]), Dec(receipt["TOTAL_EXPECTED_QTY"])));
            var lines = Rows("SELECT SKU_ID, EXPECTED_QTY, RECEIPT_STATUS_SC FROM receipt_detail WHERE RECEIPT_ID = @receiptId ORDER BY LINE_ID", new { receiptId });
            Assert.Equal(new[] { (goods.Sku, 4m, 10), (goods.Sku2, 3m, 10) }, lines.Select(l => ((string)l["SKU_ID"], Dec(l["EXPECTED_QTY"]), Convert.ToInt32(l["RECEIPT_STATUS_SC"]))));

            // EditReceiptAsPossible answers an array with one result per editDTO. Assert.Single
            // requires exactly one, and ERROR_MSG is passed as the assert's message so that a
            // refused edit shows its reason.
            var edited = Assert.Single((JArray)await Post(host.Client, "ReceiptAppService/EditReceiptAsPossible", new
            {
                editDTOs = new[] { new { RECEIPT_ID = receiptId, EXTERNAL_RECEIPT_ID = "X" + receiptId, VENDOR_NAME = "V" + receiptId, R_UDF1 = "U" + receiptId } }
            }));
            Assert.True((string)edited["IS_OK"] == "Y", (string)edited["ERROR_MSG"]);
            // The three edited values are checked in three tables, all keyed by RECEIPT_ID: the
            // external id in receipt, the vendor in receipt_trade_partner and the UDF in
            // receipt_udf. A field saved only to the header table would fail the second or third
            // check.
            Assert.Equal("X" + receiptId, Scalar("SELECT EXTERNAL_RECEIPT_ID FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId }));
            Assert.Equal("V" + receiptId, Scalar("SELECT VENDOR_NAME FROM receipt_trade_partner WHERE RECEIPT_ID = @receiptId", new { receiptId }));
            Assert.Equal("U" + receiptId, Scalar("SELECT R_UDF1 FROM receipt_udf WHERE RECEIPT_ID = @receiptId", new { receiptId }));
            // Only descriptive fields were edited, so the expected total must still be 7.
            Assert.Equal(7m, Dec(Scalar("SELECT TOTAL_EXPECTED_QTY FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId })));

            // Two lines added to the receipt, one of a SKU that has no SKU rule.
            var plain = "N" + goods.Sku.Substring(1);
            // Makes a SKU with no SKU rule by copying Sku2's sku row under the id plain, which is
            // Sku with its first character replaced by N. This statement writes only the sku
            // table, so plain gets no sku_rule row.
            Exec("INSERT INTO sku (OWNER_ID, SKU_ID, SKU_NAME, PACK_ID, LOT_TEMPLATE_ID, WH_ID, IS_ACTIVE, GROSS_WEIGHT, NET_WEIGHT, SKU_UDF3, SKU_UDF9, STD_GROSS_WGT, STD_NET_WGT, TARE_WGT, TARE_WGT_UOM)"
                 + " SELECT OWNER_ID, @plain, @plain, PACK_ID, LOT_TEMPLATE_ID, WH_ID, IS_ACTIVE, GROSS_WEIGHT, NET_WEIGHT, SKU_UDF3, SKU_UDF9, STD_GROSS_WGT, STD_NET_WGT, TARE_WGT, TARE_WGT_UOM FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s",
                new { plain, o = goods.Owner, s = goods.Sku2 });
            // With operation "new", SaveReceiptDetail answers the rows it could not save, so the
            // empty array checked next means both lines were added.
            var failed = (JArray)await Post(host.Client, "InboundInfoService/SaveReceiptDetail", new
            {
                operation = "new",
                objectList = new object[] { new { RECEIPT_ID = receiptId, OWNER_ID = goods.Owner, SKU_ID = goods.Sku2, EXPECTED_QTY = 2 }, new { RECEIPT_ID = receiptId, OWNER_ID = goods.Owner, SKU_ID = plain, EXPECTED_QTY = 1 } }
            });
            Assert.Empty(failed);
            lines = Rows("SELECT SKU_ID, EXPECTED_QTY, RECEIPT_STATUS_SC FROM receipt_detail WHERE RECEIPT_ID = @receiptId ORDER BY LINE_ID", new { receiptId });
            // The new lines are appended after the existing two. The second Sku2 line of 2 is not
            // merged into the first line of 3, plain's line comes last, and all four lines stay at
            // status 10.
            Assert.Equal(new[] { (goods.Sku, 4m, 10), (goods.Sku2, 3m, 10), (goods.Sku2, 2m, 10), (plain, 1m, 10) }, lines.Select(l => ((string)l["SKU_ID"], Dec(l["EXPECTED_QTY"]), Convert.ToInt32(l["RECEIPT_STATUS_SC"]))));
            // The header total follows the added lines: 7 + 2 + 1 = 10.
            Assert.Equal(10m, Dec(Scalar("SELECT TOTAL_EXPECTED_QTY FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId })));

            // Nothing in Close's answer is checked. The close is judged only by the header, date
            // and line statuses read next.
            await Post(host.Client, "ReceiptService/Close", new { receiptId });

            // The header and every line must move to 150, and CLOSED_DATE must be set.
            Assert.Equal(150, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId })));
            Assert.NotNull(Scalar("SELECT CLOSED_DATE FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId }));
            Assert.All(Rows("SELECT RECEIPT_STATUS_SC FROM receipt_detail WHERE RECEIPT_ID = @receiptId", new { receiptId }), l => Assert.Equal(150, Convert.ToInt32(l["RECEIPT_STATUS_SC"])));
            // TryPost reports success in ok and the response body in text, so a refused second
            // close can be asserted instead of failing the test. The body must carry the message
            // key Inbound_000198.
            var again = await TryPost(host.Client, "ReceiptService/Close", new { receiptId });
            Assert.False(again.ok);
            Assert.Contains("Inbound_000198", again.text);
        }

        [Fact]
        public async Task I1_a_received_receipt_is_closed_one_line_then_whole_and_its_header_takes_the_closed_status_date_and_step()
        {
            var goods = NewGoodsOfTwo();
            // Called without a receipt id, ReceiveOnPallets returns the id of a receipt it has
            // received. Later tests also pass it an existing receipt id.
            var receiptId = await ReceiveOnPallets(host.Client, goods);
            // Header re-runs its query on each call, so its two uses see the state after each
            // close. CLOSED_DATE IS NOT NULL comes back as 0 or 1, and the subquery reads the
            // process row whose EXECUTE_RPSTEP_SC is 150.
            object Header() => Rows("SELECT RECEIPT_STATUS_SC, CLOSED_DATE IS NOT NULL AS CLOSED, (SELECT PROCESS_STATUS FROM receipt_process_list WHERE RECEIPT_ID = @receiptId AND EXECUTE_RPSTEP_SC = 150) AS STEP FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId })
                .Select(h => (Convert.ToInt32(h["RECEIPT_STATUS_SC"]), Convert.ToInt32(h["CLOSED"]), Convert.ToInt32(h["STEP"]))).Single();

            // Line ids are sent as decimals, the same type the tests read LINE_ID back as through
            // Dec.
            await Post(host.Client, "ReceiptAppService/CloseReceipt", new { receiptId, lineIds = new[] { 1m } });

            Assert.Equal(new[] { 150, 40 }, Lines(receiptId, "RECEIVED_QTY").Select(l => l.Item2));
            Assert.Equal((40, 0, 10), Header());

            var closed = Assert.Single((JArray)await Post(host.Client, "ReceiptAppService/CloseReceiptAsPossible", new { receiptIds = new[] { receiptId } }));

            Assert.True((string)closed["IS_OK"] == "Y", (string)closed["ERROR_MSG"]);
            Assert.Equal(new[] { 150, 150 }, Lines(receiptId, "RECEIVED_QTY").Select(l => l.Item2));
            Assert.Equal((150, 1, 30), Header());
        }

        /// <summary>
        /// Makes two receipts of one owner, one with no waybill and one with a fresh waybill.
        /// Deleting by an external id that no receipt carries must leave both at 10. Deleting by
        /// the waybill must remove only the receipt that has it.
        /// </summary>
        [Fact]
        public async Task I1_a_delete_by_waybill_takes_that_waybills_receipt_and_one_by_external_id_alone_takes_no_other_receipt()
        {
            var goods = NewGoodsOfTwo();
            var kept = await CreateReceipt(host.Client, goods);
            // Key gives a new value with the prefix it is given. Here that value is the waybill of
            // the second receipt.
            var waybill = Key("WB");
            var created = Assert.Single((JArray)await Post(host.Client, "ReceiptAppService/CreateReceiptAsPossible", new
            {
                editDTOs = new[] { new { OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual", WAYBILL_NO = waybill, ReceiptDetailList = new[] { new { SKU_ID = goods.Sku, EXPECTED_QTY = 4m, UOM_ID = "EA" } } } }
            }));
            // DATA_ID of the create result is the id of the receipt just made, the one the waybill
            // delete must remove.
            var deleted = (string)created["DATA_ID"];
            (string, int)[] Receipts() => Rows("SELECT RECEIPT_ID, RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID IN (@kept, @deleted) ORDER BY RECEIPT_ID", new { kept, deleted })
                .Select(r => ((string)r["RECEIPT_ID"], Convert.ToInt32(r["RECEIPT_STATUS_SC"]))).ToArray();

            // Key("EX") is a new value that neither receipt carries as its external id, so this
            // delete must match nothing.
            await Post(host.Client, "BaseInfoService/DeleteOrderByExtIds", new { orderExts = new[] { new { ExternalId = Key("EX") } } });
            // Receipts orders by RECEIPT_ID, so the expected pair (kept, deleted) assumes the
            // receipt created first sorts first. Both rows still at 10 show that the first delete
            // neither removed nor changed either receipt.
            Assert.Equal(new[] { (kept, 10), (deleted, 10) }, Receipts());

            await Post(host.Client, "BaseInfoService/DeleteOrderByExtIds", new { orderExts = new[] { new { WaybillNo = waybill } } });
            // The waybill's receipt is gone as a row, not left in another status, and the receipt
            // without a waybill is untouched.
            Assert.Equal(new[] { (kept, 10) }, Receipts());
        }

        /// <summary>
        /// Creates two receipts in one call, one line each of a different SKU, both naming the same
        /// workbench. Every result must be OK, and each receipt must keep the workbench together
        /// with its own line.
        /// </summary>
        [Fact]
        public async Task I1_two_receipts_of_one_workbench_are_created_in_one_call_each_with_its_line_and_the_workbench()
        {
            var goods = NewGoodsOfTwo();
            var workbench = Key("WB");
            // The workbench must exist as an equipment_management row before the receipts name it.
            // The id doubles as its code, with the type and state values this test seeds.
            Exec("INSERT INTO equipment_management (EQUIPMENT_ID, EQUIPMENT_CODE, EQUIPMENT_TYPE, EQUIPMENT_STATE) VALUES (@e, @e, '100', '10')", new { e = workbench });

            // The Select makes one editDTO per SKU, so the call answers one result per receipt.
            // Assert.All on the next line checks each of them.
            var created = (JArray)await Post(host.Client, "ReceiptAppService/CreateReceiptAsPossible", new
            {
                editDTOs = new[] { goods.Sku, goods.Sku2 }.Select(sku => new { OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual", WORKBENCH = workbench, ReceiptDetailList = new[] { new { SKU_ID = sku, EXPECTED_QTY = 4m, UOM_ID = "EA" } } })
            });
            Assert.All(created, r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            // The join is filtered by the test's own owner, so only these two receipts' lines come
            // back. They are ordered by SKU_ID, so the expected array assumes Sku sorts before
            // Sku2.
            Assert.Equal(new[] { (workbench, goods.Sku, 4m), (workbench, goods.Sku2, 4m) },
                Rows("SELECT r.WORKBENCH, d.SKU_ID, d.EXPECTED_QTY FROM receipt r JOIN receipt_detail d ON d.RECEIPT_ID = r.RECEIPT_ID WHERE r.OWNER_ID = @o ORDER BY d.SKU_ID", new { o = goods.Owner })
                    .Select(r => ((string)r["WORKBENCH"], (string)r["SKU_ID"], Dec(r["EXPECTED_QTY"]))));
        }

        /// <summary>
        /// LocAppointment books goods.Loc for the receipt with a quantity of 1. Exactly one booking
        /// row must exist, and the location's STATUS must change to Appointment.
        /// </summary>
        [Fact]
        public async Task I2_a_location_is_booked_for_a_receipt_and_held()
        {
            var goods = NewGoodsOfTwo();
            var receiptId = await CreateReceipt(host.Client, goods);

            await Post(host.Client, "ReceiptAppService/LocAppointment", new
            {
                receiptId,
                locAppointments = new[] { new { RECEIPT_ID = receiptId, LOC = goods.Loc, APPOINTMENT_MODE = "Location", APPOINTMENT_QTY = 1 } }
            });

            // The booking is read by receipt. Assert.Single on the next line then requires exactly
            // one row and takes its LOC.
            var booked = Rows("SELECT LOC, APPOINTMENT_MODE FROM receipt_loc_appointment WHERE RECEIPT_ID = @receiptId", new { receiptId });
            Assert.Equal(goods.Loc, (string)Assert.Single(booked)["LOC"]);
            // The location status is read by LOC alone. goods.Loc belongs to this test's goods, so
            // no other test changes it.
            Assert.Equal("Appointment", Scalar("SELECT STATUS FROM location WHERE LOC = @loc", new { loc = goods.Loc }));
        }

        /// <summary>
        /// After arrival, both lines must have arrived in full and the header must be at 20 with an
        /// arrival date. The Sku line is then received on pallets, and one sign call covers two of
        /// its pallets with different quantities.
        /// </summary>
        [Fact]
        public async Task I3_arrival_sets_both_lines_arrived_and_the_received_pallets_are_signed_for()
        {
            var goods = NewGoodsOfTwo();
            var receiptId = await CreateReceipt(host.Client, goods);

            // BatchExecute takes a list of receipts and here gets one. It must set ARRIVED_QTY to
            // each line's expected 4 and 3 and TOTAL_ARRIVED_QTY to 7.
            await Post(host.Client, "ArrivalService/BatchExecute", new { datas = new[] { new { RECEIPT_ID = receiptId } } });

            var receipt = Assert.Single(Rows("SELECT RECEIPT_STATUS_SC, TOTAL_ARRIVED_QTY, ACTUAL_ARRIVAL_DATE FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId }));
            Assert.Equal(20, Convert.ToInt32(receipt["RECEIPT_STATUS_SC"]));
            Assert.Equal(7m, Dec(receipt["TOTAL_ARRIVED_QTY"]));
            Assert.NotNull(receipt["ACTUAL_ARRIVAL_DATE"]);
            Assert.Equal(new[] { 4m, 3m }, Rows("SELECT ARRIVED_QTY FROM receipt_detail WHERE RECEIPT_ID = @receiptId ORDER BY LINE_ID", new { receiptId }).Select(l => Dec(l["ARRIVED_QTY"])));

            // Received on its two pallets, the first SKU's line is signed for: one pallet whole, the other in part.
            await ReceiveOnPallets(host.Client, goods, receiptId);
            // One history row per received pallet of Sku. Ordering by GUID fixes which pallet is
            // pallets[0], and the sign status texts at the end are read in that same order.
            var pallets = Rows("SELECT GUID FROM receipt_detail_history WHERE RECEIPT_ID = @receiptId AND SKU_ID = @sku ORDER BY GUID", new { receiptId, sku = goods.Sku }).Select(h => (string)h["GUID"]).ToArray();
            // Each Sku pallet holds 2 (4 split into 2 + 2), so signing 2 covers pallets[0] and
            // signing 1 covers half of pallets[1]. Both signs go in one request, and one result
            // with IS_OK Y is required.
            var signed = Assert.Single((JArray)await Post(host.Client, "ReceipDetailHistorytSignAppService/CreateReceiptSignAsPossible", new
            {
                ReceiptSingDatas = new[] { new { RECEIPT_ID = receiptId, RECEIPT_HISTORY_GUID = pallets[0], SIGN_QTY = 2m }, new { RECEIPT_ID = receiptId, RECEIPT_HISTORY_GUID = pallets[1], SIGN_QTY = 1m } }
            }));
            Assert.True((string)signed["IS_OK"] == "Y", (string)signed["ERROR_MSG"]);

            var signs = Rows("SELECT RECEIPT_HISTORY_GUID, RECEIPT_ID, SIGN_QTY, SIGNER, SIGN_DATE FROM receipt_sign_detail WHERE RECEIPT_ID = @receiptId ORDER BY RECEIPT_HISTORY_GUID", new { receiptId });
            // The sign rows are ordered by RECEIPT_HISTORY_GUID, the same key that ordered
            // pallets, so each quantity pairs with its own pallet.
            Assert.Equal(new[] { (pallets[0], 2m), (pallets[1], 1m) }, signs.Select(n => ((string)n["RECEIPT_HISTORY_GUID"], Dec(n["SIGN_QTY"]))));
            // SIGNER must be admin on every row. SIGN_DATE is checked only for being a DateTime,
            // not for any value.
            Assert.All(signs, n => Assert.Equal(("admin", true), ((string)n["SIGNER"], n["SIGN_DATE"] is DateTime)));
            // The sign status is kept in RDH_UDF7 of each history row, read per GUID in pallets
            // order. The two texts differ because the first pallet is fully signed and the second
            // only in part.
            Assert.Equal(new[] { "已签收", "部分签收" }, pallets.Select(guid => (string)Scalar("SELECT RDH_UDF7 FROM receipt_detail_history WHERE GUID = @guid", new { guid })));
        }

        [Fact]
        public async Task I4_an_arrived_receipt_received_on_its_own_has_both_lines_on_the_dock_and_cancelling_one_leaves_it_part_received()
        {
            // palletized: false gives goods that are received straight onto the dock, and Arrived
            // returns a receipt that has already been through arrival.
            var goods = NewGoodsOfTwo(palletized: false);
            var receiptId = await Arrived(host.Client, goods);
            (int, decimal, int) Header() => Rows("SELECT r.RECEIPT_STATUS_SC, r.TOTAL_RECEIVED_QTY, l.PROCESS_STATUS FROM receipt r JOIN receipt_process_list l ON l.RECEIPT_ID = r.RECEIPT_ID AND l.EXECUTE_RPSTEP_SC = 40 WHERE r.RECEIPT_ID = @receiptId", new { receiptId })
                .Select(h => (Convert.ToInt32(h["RECEIPT_STATUS_SC"]), Dec(h["TOTAL_RECEIVED_QTY"]), Convert.ToInt32(h["PROCESS_STATUS"]))).Single();

            // Receiving with only the receipt id must receive every line in full.
            await Post(host.Client, "ReceiptReceivingAppService/Receiving", new { receiptId });

            // Both lines are at 40 with 4 and 3 received. Header checks that the total is 7 and
            // that the process row of step 40 is at 30, and the dock stock matches each line.
            Assert.Equal(new[] { (4m, 40), (3m, 40) }, Lines(receiptId, "RECEIVED_QTY"));
            Assert.Equal((40, 7m, 30), Header());
            Assert.Equal((4m, 3m), (OnLoc(goods.Sku, goods.Dock), OnLoc(goods.Sku2, goods.Dock)));
            // Nothing is left to receive: a second run refuses and receives nothing more.
            var again = await TryPost(host.Client, "ReceiptReceivingAppService/Receiving", new { receiptId });
            Assert.False(again.ok);
            // The refusal text is the same for a receipt with nothing left to receive and, on the
            // next line, for an id no receipt has: the receipt id with an X appended.
            Assert.Contains("没有可收货明细", again.text);
            // An unknown receipt is refused the same way.
            Assert.Contains("没有可收货明细", (await TryPost(host.Client, "ReceiptReceivingAppService/Receiving", new { receiptId = receiptId + "X" })).text);

            await Post(host.Client, "ReceiptReceivingAppService/CancelReceving", new { id = receiptId, lineIds = new[] { 2m } });

            Assert.Equal(new[] { (4m, 40), (0m, 20) }, Lines(receiptId, "RECEIVED_QTY"));
            Assert.Equal((35, 4m, 20), Header());
            Assert.Equal((4m, 0m), (OnLoc(goods.Sku, goods.Dock), OnLoc(goods.Sku2, goods.Dock)));

            Assert.All((JArray)await Post(host.Client, "ReceiptReceivingAppService/AutoCancelReceivingAsPossible", new { receiptId }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            Assert.Equal(0m, OnLoc(goods.Sku, goods.Dock));
            Assert.Equal(20, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId })));
        }

        [Fact]
        public async Task I4_one_of_two_lines_received_leaves_the_receipt_part_received_and_the_rf_scan_of_the_other_is_kept_on_its_line()
        {
            var goods = NewGoodsOfTwo(palletized: false);
            var receiptId = await Arrived(host.Client, goods);

            Assert.All((JArray)await Post(host.Client, "ReceiptReceivingAppService/AutoReceivingAsPossible", new { receiptId, lineIds = new[] { 1m } }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));

            Assert.Equal(new[] { (4m, 40), (0m, 20) }, Lines(receiptId, "RECEIVED_QTY"));
            Assert.Equal(35, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId })));
            Assert.Equal(20, Convert.ToInt32(Scalar("SELECT PROCESS_STATUS FROM receipt_process_list WHERE RECEIPT_ID = @receiptId AND EXECUTE_RPSTEP_SC = 40", new { receiptId })));

            await Post(host.Client, "BaseInfoService/ReceivingBySKU", new { asnid = receiptId, skuid = goods.Sku2, tolpnid = "RF" + goods.Sku2, tolocid = goods.Dock, qty = 3m, errmsg = "" });

            Assert.Equal(new[] { (goods.Sku, 1m, 4m), (goods.Sku2, 2m, 3m) }, Rows("SELECT SKU_ID, RECEIPT_LINE_ID, RECEIVED_QTY FROM receipt_detail_history WHERE RECEIPT_ID = @receiptId ORDER BY SKU_ID", new { receiptId })
                .Select(h => ((string)h["SKU_ID"], Dec(h["RECEIPT_LINE_ID"]), Dec(h["RECEIVED_QTY"]))));
            Assert.Equal(40, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId })));
        }

        /// <summary>
        /// Two RF scans by SKU, each of a whole line under its own LPN RF plus the SKU, must
        /// receive the receipt. Each history row must carry the scanned LPN on its SKU's line, and
        /// both quantities must be on the dock.
        /// </summary>
        [Fact]
        public async Task I4_rf_receiving_of_each_of_two_lines_puts_its_scan_on_the_dock_and_receives_the_receipt()
        {
            var goods = NewGoodsOfTwo(palletized: false);
            var receiptId = await Arrived(host.Client, goods);

            // InboundInfoService.ReceivingForRF called on its own: its optional warehouse comes from the request (none).
            foreach (var (sku, qty) in new[] { (goods.Sku, 4m), (goods.Sku2, 3m) })
                Assert.Equal("", (string)(await Post(host.Client, "InboundInfoService/ReceivingForRF", new { asnid = receiptId, fromskuid = sku, tolpnid = "RF" + sku, tolocid = goods.Dock, qty }))["result"]);

            // An empty result answer was required for each scan above. Both lines are now fully
            // received at 40.
            Assert.Equal(new[] { (4m, 40), (3m, 40) }, Lines(receiptId, "RECEIVED_QTY"));
            // Each history row keeps the LPN from its scan and the line of its SKU, 1 for Sku and
            // 2 for Sku2.
            Assert.Equal(new[] { (goods.Sku, 1m, "RF" + goods.Sku), (goods.Sku2, 2m, "RF" + goods.Sku2) }, Rows("SELECT SKU_ID, RECEIPT_LINE_ID, LPN_ID FROM receipt_detail_history WHERE RECEIPT_ID = @receiptId ORDER BY SKU_ID", new { receiptId })
                .Select(h => ((string)h["SKU_ID"], Dec(h["RECEIPT_LINE_ID"]), (string)h["LPN_ID"])));
            Assert.Equal(40, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId })));
            Assert.Equal((4m, 3m), (OnLoc(goods.Sku, goods.Dock), OnLoc(goods.Sku2, goods.Dock)));
        }

        /// <summary>
        /// RF scans by SKU answer the receipt's status text from the ReceiptStatus codes. A scan
        /// over a line's expected quantity is refused first. Then one full scan per line makes the
        /// receipt part received and then fully received.
        /// </summary>
        [Fact]
        public async Task I4_rf_scans_by_sku_of_two_lines_answer_the_receipts_status_from_the_shipped_codes()
        {
            // A new warehouse's ReceiptStatus codes come with the schema: the answer's status text is read from them.
            var goods = NewGoodsOfTwo(palletized: false);
            // As in the other unpalletized tests, the receipt has already arrived, so it can be
            // scanned straight away.
            var receiptId = await Arrived(host.Client, goods);

            // A scan over the line's expected quantity is refused: its errmsg is answered beside the empty result.
            var over = await Post(host.Client, "BaseInfoService/ReceivingBySKU", new { asnid = receiptId, skuid = goods.Sku, tolpnid = "RF" + goods.Sku, tolocid = goods.Dock, qty = 5m, errmsg = "" });
            Assert.False(string.IsNullOrEmpty((string)over["errmsg"]));
            Assert.Null((string)over["result"]["Status"]);
            Assert.Equal(new[] { (0m, 20), (0m, 20) }, Lines(receiptId, "RECEIVED_QTY"));

            // answers keeps each scan's response in scan order, so the statuses compare against {
            // "35", "40" }. After Sku's 4 the receipt is part received, and after Sku2's 3 it is
            // fully received.
            var answers = new List<JToken>();
            foreach (var (sku, qty) in new[] { (goods.Sku, 4m), (goods.Sku2, 3m) })
                answers.Add(await Post(host.Client, "BaseInfoService/ReceivingBySKU", new { asnid = receiptId, skuid = sku, tolpnid = "RF" + sku, tolocid = goods.Dock, qty, errmsg = "" }));

            Assert.Equal(new[] { "35", "40" }, answers.Select(a => (string)a["result"]["Status"]));
            Assert.Equal(new[] { (4m, 40), (3m, 40) }, Lines(receiptId, "RECEIVED_QTY"));
            Assert.Equal(40, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId })));
        }

        /// <summary>
        /// Palletizes an arrived receipt first, then receives it with the plain Receiving call.
        /// Each pallet must be taken whole, and both lines must reach the dock in full.
        /// </summary>
        [Fact]
        public async Task I4_a_palletized_receipt_received_on_its_own_takes_each_of_its_pallets_whole()
        {
            var goods = NewGoodsOfTwo();
            var receiptId = await Arrived(host.Client, goods);
            // AutoPalletizedAsPossible lays each line onto receipt_detail_lpn pallets before
            // receiving. Receiving then has to take those pallets rather than the bare lines.
            await Post(host.Client, "ReceiptPalletizedAppService/AutoPalletizedAsPossible", new { receiptId });

            await Post(host.Client, "ReceiptReceivingAppService/Receiving", new { receiptId });

            Assert.Equal(new[] { (4m, 40), (3m, 40) }, Lines(receiptId, "RECEIVED_QTY"));
            Assert.Equal((4m, 3m), (OnLoc(goods.Sku, goods.Dock), OnLoc(goods.Sku2, goods.Dock)));
            // DISTINCT over IS_RECEIVED leaves one value per distinct flag, so { "Y" } means every
            // pallet row of the receipt is marked received.
            Assert.Equal(new[] { "Y" }, Rows("SELECT DISTINCT IS_RECEIVED FROM receipt_detail_lpn WHERE RECEIPT_ID = @receiptId", new { receiptId }).Select(l => (string)l["IS_RECEIVED"]));
        }

        /// <summary>
        /// Receives a receipt that has an external id, then asks for page 2 of its receiving
        /// history filtered by that external id. It checks that paging and the filter both work on
        /// history rows whose external id sits on the receipt.
        /// </summary>
        [Fact]
        public async Task I4_the_second_page_of_a_received_receipts_history_is_found_by_its_external_id()
        {
            var goods = NewGoodsOfTwo();
            var external = Key("EX");
            var created = Assert.Single((JArray)await Post(host.Client, "ReceiptAppService/CreateReceiptAsPossible", new
            {
                editDTOs = new[]
                {
                    new
                    {
                        // EXTERNAL_RECEIPT_ID is set on the header only, and the history query
                        // below filters on it.
                        OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual", EXTERNAL_RECEIPT_ID = external,
                        ReceiptDetailList = new[] { new { SKU_ID = goods.Sku, EXPECTED_QTY = 4m, UOM_ID = "EA" }, new { SKU_ID = goods.Sku2, EXPECTED_QTY = 3m, UOM_ID = "EA" } }
                    }
                }
            }));
            var receiptId = (string)created["DATA_ID"];
            // Arrival must come before ReceiveOnPallets is given this receipt's id.
            await Post(host.Client, "ArrivalService/BatchExecute", new { datas = new[] { new { RECEIPT_ID = receiptId } } });
            await ReceiveOnPallets(host.Client, goods, receiptId);
            var history = Rows("SELECT GUID FROM receipt_detail_history WHERE RECEIPT_ID = @receiptId ORDER BY GUID", new { receiptId }).Select(h => (string)h["GUID"]).ToList();
            // Page 2 of size 2 needs more than two history rows to hold anything. Receiving on
            // pallets gives one row per pallet: 2 + 2 of Sku and 2 + 1 of Sku2.
            Assert.True(history.Count > 2);

            // The external id is a receipt's field: the receipt is found whatever page of its history is asked.
            var page = (JArray)await Post(host.Client, "BaseInfoService/GetReceiptDetailHistoryQuery", new
            {
                queryparameters = new
                {
                    QueryModel = new { Items = new[] { new { Field = "EXTERNAL_RECEIPT_ID", Method = "Equal", Value = external } } },
                    PageInfo = new { CurrentPage = 2, PageSize = 2, SortField = "GUID", SortDirection = "ASC" }
                }
            });
            // CurrentPage 2 with PageSize 2, sorted by GUID ascending, is rows 3 and 4 of the
            // GUID-ordered list, which Skip(2).Take(2) rebuilds. A page count from 0 or a
            // different sort would return another pair, and this assert would fail.
            Assert.Equal(history.Skip(2).Take(2), page.Select(h => (string)h["GUID"]));
            Assert.All(page, h => Assert.Equal(receiptId, (string)h["RECEIPT_ID"]));
        }

        /// <summary>
        /// One line is received by scanning its case id and the other by scanning its pallet id.
        /// Each lands on the dock with its full quantity, and the id that was not scanned is stored
        /// as N/A.
        /// </summary>
        [Fact]
        public async Task I4_a_case_scan_and_an_lpn_scan_receive_their_two_lines_on_the_schemas_own_settings()
        {
            // The receipt date's format (SYS-10011) that case and pallet receiving read comes with the schema; no test sets it.
            var goods = NewGoodsOfTwo(palletized: false);
            var receiptId = (string)Assert.Single((JArray)await Post(host.Client, "ReceiptAppService/CreateReceiptAsPossible", new
            {
                editDTOs = new[] { new { OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual", ReceiptDetailList = new object[]
                    { new { SKU_ID = goods.Sku, EXPECTED_QTY = 4m, UOM_ID = "EA", CASE_ID = "C" + goods.Sku }, new { SKU_ID = goods.Sku2, EXPECTED_QTY = 3m, UOM_ID = "EA", LPN_ID = "P" + goods.Sku2 } } } }
            }))["DATA_ID"];
            // The receipt must have arrived before either scan.
            await Post(host.Client, "ArrivalService/BatchExecute", new { datas = new[] { new { RECEIPT_ID = receiptId } } });

            await Post(host.Client, "BaseInfoService/ReceivingByCase", new { asnid = receiptId, fromcaseid = "C" + goods.Sku, tolocid = goods.Dock, errmsg = "" });
            await Post(host.Client, "BaseInfoService/ReceivingByLPN", new { asnid = receiptId, fromlpnid = "P" + goods.Sku2, tolocid = goods.Dock, errmsg = "" });

            Assert.Equal(new[] { (4m, 40), (3m, 40) }, Lines(receiptId, "RECEIVED_QTY"));
            // Dock inventory is ordered by SKU_ID, with Sku's case row first. The case row carries
            // CASE_ID C plus Sku with LPN N/A, and the pallet row is the reverse, each with its
            // line's full quantity.
            Assert.Equal(new[] { ("C" + goods.Sku, "N/A", 4m), ("N/A", "P" + goods.Sku2, 3m) }, Rows("SELECT CASE_ID, LPN_ID, INV_QTY FROM inv_lot_loc_lpn_case WHERE OWNER_ID = @o AND LOC = @dock ORDER BY SKU_ID", new { o = goods.Owner, dock = goods.Dock })
                .Select(i => ((string)i["CASE_ID"], (string)i["LPN_ID"], Dec(i["INV_QTY"]))));
        }

        /// <summary>
        /// One pallet of each line is scanned with no receiving time. Each pallet's 2 must be
        /// received onto the dock under its own LPN, and both lines must be left part received.
        /// </summary>
        [Fact]
        public async Task I4_a_pallet_of_each_line_scanned_without_a_receiving_time_is_received_onto_the_dock()
        {
            var goods = NewGoodsOfTwo();
            var receiptId = await Arrived(host.Client, goods);
            // Palletizing has to run first so that receipt_detail_lpn holds the pallets whose LPNs
            // are scanned.
            await Post(host.Client, "ReceiptPalletizedAppService/AutoPalletizedAsPossible", new { receiptId });
            // MIN(LPN_ID) per RECEIPT_LINE_ID picks one pallet of each line, ordered by line, so
            // pallets[0] is a pallet of Sku and pallets[1] a pallet of Sku2.
            var pallets = Rows("SELECT MIN(LPN_ID) AS LPN FROM receipt_detail_lpn WHERE RECEIPT_ID = @receiptId GROUP BY RECEIPT_LINE_ID ORDER BY RECEIPT_LINE_ID", new { receiptId }).Select(l => (string)l["LPN"]).ToArray();

            // Each scan names the pallet as both source and target LPN and sends no receiving
            // time.
            foreach (var lpn in pallets)
                await Post(host.Client, "BaseInfoService/ReceivingByLPN", new { asnid = receiptId, fromlpnid = lpn, tolpnid = lpn, tolocid = goods.Dock, errmsg = "" });

            // Only one pallet of 2 per line was received, 2 of 4 and 2 of 3, so both lines stay
            // part received at 35.
            Assert.Equal(new[] { (2m, 35), (2m, 35) }, Lines(receiptId, "RECEIVED_QTY"));
            // Each received pallet shows on the dock as 2 of its SKU under its own LPN.
            Assert.Equal(new[] { (goods.Sku, pallets[0], 2m), (goods.Sku2, pallets[1], 2m) }, Rows("SELECT SKU_ID, LPN_ID, INV_QTY FROM inv_lot_loc_lpn_case WHERE OWNER_ID = @o AND LOC = @dock ORDER BY SKU_ID", new { o = goods.Owner, dock = goods.Dock })
                .Select(i => ((string)i["SKU_ID"], (string)i["LPN_ID"], Dec(i["INV_QTY"]))));
        }

        /// <summary>
        /// Turns on the owner's auto putaway before receiving. Receiving must then make one open
        /// putaway line per receipt line in the background, and CreatePutawayTask must send the
        /// tasks to the rule's location.
        /// </summary>
        [Fact]
        public async Task I4_receiving_with_the_owners_auto_putaway_on_makes_each_lines_putaway_line_whose_task_goes_to_the_rules_location()
        {
            var goods = NewGoodsOfTwo(palletized: false);
            // PutawayRule sets up this goods' putaway rule. The check at the end needs tasks whose
            // TO_LOC is goods.Loc.
            PutawayRule(goods);
            // SYS-10005 set to Y for the owner is the switch this test turns on before receiving,
            // so that the putaway lines appear.
            await Post(host.Client, "OwnerService/SaveOwnerWorkSetting", new { OWNER_ID = goods.Owner, SETTING_ID = "SYS-10005", VALUE = "Y" });
            var receiptId = await Arrived(host.Client, goods);

            await Post(host.Client, "ReceiptReceivingAppService/Receiving", new { receiptId });

            // The putaway lines are made in the background after the call returns.
            (string, decimal, decimal, int)[] PutawayLines() => Rows("SELECT SKU_ID, RECEIPT_LINE_ID, RECEIVED_QTY, PT_STATUS_SC FROM putaway_detail WHERE RECEIPT_ID = @receiptId AND LOC = @dock ORDER BY LINE_ID", new { receiptId, dock = goods.Dock })
                .Select(p => ((string)p["SKU_ID"], Dec(p["RECEIPT_LINE_ID"]), Dec(p["RECEIVED_QTY"]), Convert.ToInt32(p["PT_STATUS_SC"]))).ToArray();
            // Polls until two putaway lines exist or 50 rounds pass. The condition is checked
            // first, and each round that still finds fewer than two waits 200 ms in the loop's
            // step, so the wait stops after about 10 seconds. The assert below then reports
            // whatever was found.
            for (var i = 0; i < 50 && PutawayLines().Length < 2; i++, await Task.Delay(200)) { }
            // One putaway line per receipt line, still open at 10, each with its line's full 4 or
            // 3. Every history row must also be flagged as having made its putaway line.
            Assert.Equal(new[] { (goods.Sku, 1m, 4m, 10), (goods.Sku2, 2m, 3m, 10) }, PutawayLines());
            Assert.All(Rows("SELECT IS_GENERATE_PT FROM receipt_detail_history WHERE RECEIPT_ID = @receiptId", new { receiptId }), h => Assert.Equal("Y", (string)h["IS_GENERATE_PT"]));

            // CreatePutawayTask turns those putaway lines into tasks. Filtering on TO_LOC =
            // goods.Loc checks that they go to the rule's location.
            Assert.All((JArray)await Post(host.Client, "ReceiptPutawayAppService/CreatePutawayTask", new { receiptId }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            Assert.Equal(new[] { (goods.Sku, 4m), (goods.Sku2, 3m) }, Rows("SELECT SKU_ID, PUTAWAY_QTY FROM putaway_task_detail WHERE RECEIPT_ID = @receiptId AND TO_LOC = @loc ORDER BY SKU_ID", new { receiptId, loc = goods.Loc })
                .Select(t => ((string)t["SKU_ID"], Dec(t["PUTAWAY_QTY"]))));
        }

        /// <summary>
        /// Auto palletizes an arrived receipt at 2 per pallet, checks pallets, lines, header and
        /// LPNs, and then cancels the palletizing. Every pallet row must go, and statuses and the
        /// step-30 process row must go back.
        /// </summary>
        [Fact]
        public async Task I5_both_lines_are_palletized_one_lpn_per_full_pallet_and_the_palletizing_is_cancelled()
        {
            var goods = NewGoodsOfTwo();
            var receiptId = await CreateReceipt(host.Client, goods);
            await Post(host.Client, "ArrivalService/BatchExecute", new { datas = new[] { new { RECEIPT_ID = receiptId } } });

            // With pallets of 2, Sku's 4 splits into 2 + 2 and Sku2's 3 into 2 + 1. Every result
            // of the call must be OK.
            var results = (JArray)await Post(host.Client, "ReceiptPalletizedAppService/AutoPalletizedAsPossible", new { receiptId });

            Assert.All(results, r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            var pallets = Rows("SELECT SKU_ID, LPN_ID, PALLETIZED_QTY FROM receipt_detail_lpn WHERE RECEIPT_ID = @receiptId ORDER BY SKU_ID, PALLETIZED_QTY DESC", new { receiptId });
            // The rows are ordered by SKU and then by quantity descending, which makes the
            // expected order 2, 2 for Sku and 2, 1 for Sku2.
            Assert.Equal(new[] { (goods.Sku, 2m), (goods.Sku, 2m), (goods.Sku2, 2m), (goods.Sku2, 1m) }, pallets.Select(p => ((string)p["SKU_ID"], Dec(p["PALLETIZED_QTY"]))));
            // Each pallet must get its own LPN, so four rows give four distinct LPNs.
            Assert.Equal(4, pallets.Select(p => p["LPN_ID"]).Distinct().Count());
            // Both lines are fully palletized, 4 and 3, and at 30 like the header on the next
            // line.
            Assert.Equal(new[] { (4m, 30), (3m, 30) }, Lines(receiptId, "PALLETIZED_QTY"));
            Assert.Equal(30, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId })));

            var cancelled = (JArray)await Post(host.Client, "ReceiptPalletizedAppService/AutoCancelPalletizedAsPossible", new { receiptId });

            Assert.All(cancelled, r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            // Cancelling removes every pallet row of the receipt. The lines go back to 0
            // palletized at 20, the header goes to 20, and the process row of step 30 returns to
            // 10.
            Assert.Empty(Rows("SELECT LPN_ID FROM receipt_detail_lpn WHERE RECEIPT_ID = @receiptId", new { receiptId }));
            Assert.Equal(new[] { (0m, 20), (0m, 20) }, Lines(receiptId, "PALLETIZED_QTY"));
            Assert.Equal(20, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId })));
            Assert.Equal(10, Convert.ToInt32(Scalar("SELECT PROCESS_STATUS FROM receipt_process_list WHERE RECEIPT_ID = @receiptId AND EXECUTE_RPSTEP_SC = 30", new { receiptId })));
        }

        /// <summary>
        /// Palletizes each SKU by hand onto one pallet of its own, checking that the header moves
        /// as its lines do. A repeat call for a SKU with nothing left must be refused.
        /// </summary>
        [Fact]
        public async Task I5_each_sku_is_palletized_by_hand_onto_its_own_pallet_and_the_header_follows_its_lines()
        {
            var goods = NewGoodsOfTwo();
            var receiptId = await Arrived(host.Client, goods);
            // Manual builds the request for one SKU onto a pallet named LP plus that SKU, so each
            // call puts the whole of the SKU's line on a single LPN.
            object Manual(string sku) => new { receiptIds = new[] { receiptId }, skuId = sku, lpnId = "LP" + sku };

            await Post(host.Client, "ReceiptPalletizedAppService/ManualPalletized", Manual(goods.Sku));

            Assert.Equal(new[] { (4m, 30), (0m, 20) }, Lines(receiptId, "PALLETIZED_QTY"));
            Assert.Equal(25, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId })));

            await Post(host.Client, "ReceiptPalletizedAppService/ManualPalletized", Manual(goods.Sku2));

            // Each SKU sits on its own LPN with its full line quantity, 4 and 3.
            Assert.Equal(new[] { (goods.Sku, "LP" + goods.Sku, 4m), (goods.Sku2, "LP" + goods.Sku2, 3m) }, Rows("SELECT SKU_ID, LPN_ID, PALLETIZED_QTY FROM receipt_detail_lpn WHERE RECEIPT_ID = @receiptId ORDER BY SKU_ID", new { receiptId })
                .Select(p => ((string)p["SKU_ID"], (string)p["LPN_ID"], Dec(p["PALLETIZED_QTY"]))));
            // With both lines palletized, the header and the process row of step 30 both reach 30.
            Assert.Equal((30, 30), (Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId })),
                Convert.ToInt32(Scalar("SELECT PROCESS_STATUS FROM receipt_process_list WHERE RECEIPT_ID = @receiptId AND EXECUTE_RPSTEP_SC = 30", new { receiptId }))));
            // A second call for Sku2 finds nothing left to palletize and is refused with the text
            // checked two lines down.
            var again = await TryPost(host.Client, "ReceiptPalletizedAppService/ManualPalletized", Manual(goods.Sku2));
            Assert.False(again.ok);
            Assert.Contains("没有可码盘明细数据", again.text);
        }

        /// <summary>
        /// Sets up QC for every SKU of the owner, receives the receipt on pallets and makes its QC
        /// order, one line per pallet. A one-key confirm per SKU then passes that SKU's lines, and
        /// a history row is checked for each line.
        /// </summary>
        [Fact]
        public async Task I6_received_pallets_get_a_qc_order_and_a_one_key_good_result_is_confirmed_on_each()
        {
            var goods = NewGoodsOfTwo();
            // NumberRule is given the key QC and the prefix QC before any QC order is created.
            NumberRule("QC", "QC");
            var rule = "QR" + goods.Sku;
            // The rule has one active detail for PO receipts that covers quantities from 0 to
            // 999999 at QC_PERCENTAGE 100. The UPDATE attaches it to every sku_rule of the owner,
            // so both SKUs come under it.
            Exec("INSERT INTO qc_rule (QC_RULE_ID, IS_ACTIVE, WH_ID) VALUES (@rule, 'Y', @wh)", new { rule, wh = Warehouse });
            Exec("INSERT INTO qc_rule_detail (QC_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE, IS_QC, RECEIPT_TYPE_SC, MIN_SKU_QTY, MAX_SKU_QTY, QC_PERCENTAGE, WH_ID) VALUES (@rule, 1, 1, 'Y', 'Y', 'PO', 0, 999999, 100, @wh)", new { rule, wh = Warehouse });
            Exec("UPDATE sku_rule SET IS_QC = 'Y', QC_RULE_ID = @rule WHERE OWNER_ID = @o", new { rule, o = goods.Owner });
            var receiptId = await ReceiveOnPallets(host.Client, goods);

            // CreateRecivedQcDetails, spelled as it stands, must make one QC order for the
            // receipt. The Scalar that follows reads its single QC_ID.
            await Post(host.Client, "ReceiptQcAppService/CreateRecivedQcDetails", new { receiptId });

            var qcId = (string)Scalar("SELECT QC_ID FROM qc WHERE RECEIPT_ID = @receiptId", new { receiptId });
            var details = Rows("SELECT LINE_ID, SKU_ID, QC_QTY FROM qc_detail WHERE QC_ID = @qcId ORDER BY SKU_ID, QC_QTY DESC", new { qcId });
            // One QC line per received pallet: 2 and 2 of Sku, 2 and 1 of Sku2, ordered by SKU and
            // then by quantity descending.
            Assert.Equal(new[] { (goods.Sku, 2m), (goods.Sku, 2m), (goods.Sku2, 2m), (goods.Sku2, 1m) }, details.Select(d => ((string)d["SKU_ID"], Dec(d["QC_QTY"]))));

            // The pallets of Sku first: those lines are done and the order is in progress; then the rest completes it.
            foreach (var sku in new[] { goods.Sku, goods.Sku2 })
            {
                // Each round confirms only the lines of one SKU as good with result OK. Afterwards
                // the line statuses are read ordered by status, so the expected arrays do not
                // depend on which lines belong to which SKU.
                await Post(host.Client, "QcAppService/DetailOnekeyConfirm", new { orderIdInfo = new { OrderId = qcId, LineIds = details.Where(d => (string)d["SKU_ID"] == sku).Select(d => Dec(d["LINE_ID"])) }, isGood = true, qcResultSc = "OK" });
                // After Sku's round its two lines are at 30 and Sku2's are still at 10. After
                // Sku2's round all four are at 30.
                Assert.Equal(sku == goods.Sku ? new[] { 10, 10, 30, 30 } : new[] { 30, 30, 30, 30 }, Rows("SELECT QC_STATUS_SC FROM qc_detail WHERE QC_ID = @qcId ORDER BY QC_STATUS_SC", new { qcId }).Select(d => Convert.ToInt32(d["QC_STATUS_SC"])));
                // The order goes to 20 while any line is open and to 30 once all four are
                // confirmed.
                Assert.Equal(sku == goods.Sku ? 20 : 30, Convert.ToInt32(Scalar("SELECT QC_STATUS_SC FROM qc WHERE QC_ID = @qcId", new { qcId })));
            }

            // Each QC line is joined to its history row by QC_ID and line.
            var results = Rows("SELECT d.QC_QTY, d.GOOD_QTY, h.QC_QTY AS RESULT_QTY, h.QC_RESULT_SC, h.STATUS_SC FROM qc_detail d JOIN qc_detail_history h ON h.QC_ID = d.QC_ID AND h.QC_LINE_ID = d.LINE_ID WHERE d.QC_ID = @qcId", new { qcId });
            // Four results means one history row per QC line.
            Assert.Equal(4, results.Count);
            // On each row GOOD_QTY and the history quantity must both equal the line's QC_QTY,
            // with result OK and status 30.
            Assert.All(results, r => Assert.Equal((Dec(r["QC_QTY"]), Dec(r["QC_QTY"]), "OK", 30), (Dec(r["GOOD_QTY"]), Dec(r["RESULT_QTY"]), (string)r["QC_RESULT_SC"], Convert.ToInt32(r["STATUS_SC"]))));
        }

        /// <summary>
        /// Receives on pallets and makes putaway tasks for the receipt, one per pallet, suggested
        /// to the rule's location. Confirming them must move all stock from the dock to that
        /// location and complete the receipt's putaway and its putaway step.
        /// </summary>
        [Fact]
        public async Task I7_two_lines_received_on_two_pallets_each_get_putaway_tasks_to_their_rules_location_and_confirming_puts_the_stock_there()
        {
            var goods = NewGoodsOfTwo();
            PutawayRule(goods);
            var receiptId = await ReceiveOnPallets(host.Client, goods);
            // Before putaway, the received 4 and 3 sit on the dock.
            Assert.Equal((4m, 3m), (OnLoc(goods.Sku, goods.Dock), OnLoc(goods.Sku2, goods.Dock)));

            // AutoPutawayAsPossible answers one result for the receipt. ERROR_MSG is read from
            // created[0] only after Assert.Single has shown that exactly one result came back.
            var created = (JArray)await Post(host.Client, "ReceiptPutawayAppService/AutoPutawayAsPossible", new { receiptId });

            Assert.True((string)Assert.Single(created)["IS_OK"] == "Y", (string)created[0]["ERROR_MSG"]);
            var tasks = Rows("SELECT SKU_ID, SUGGEST_LOC, PT_STATUS_SC, PUTAWAY_QTY FROM putaway_task_detail WHERE RECEIPT_ID = @receiptId ORDER BY SKU_ID, PUTAWAY_QTY DESC", new { receiptId });
            // One task per pallet, with the pallet quantities palletizing produced: 2, 2 for Sku
            // and 2, 1 for Sku2.
            Assert.Equal(new[] { (goods.Sku, 2m), (goods.Sku, 2m), (goods.Sku2, 2m), (goods.Sku2, 1m) }, tasks.Select(t => ((string)t["SKU_ID"], Dec(t["PUTAWAY_QTY"]))));
            // Every task is suggested to goods.Loc and starts at 20.
            Assert.All(tasks, t => Assert.Equal((goods.Loc, 20), ((string)t["SUGGEST_LOC"], Convert.ToInt32(t["PT_STATUS_SC"]))));

            var confirmed = (JArray)await Post(host.Client, "ReceiptPutawayAppService/AutoConfirmAsPossible", new { receiptId });

            Assert.True((string)Assert.Single(confirmed)["IS_OK"] == "Y", (string)confirmed[0]["ERROR_MSG"]);
            // Every task is at 30 after the confirm. The dock holds none of either SKU and
            // goods.Loc holds 4 and 3. The summed PUTAWAY_QTY on goods.Loc must be 0, so no stock
            // there is still carrying a putaway quantity.
            Assert.All(Rows("SELECT PT_STATUS_SC FROM putaway_task_detail WHERE RECEIPT_ID = @receiptId", new { receiptId }), t => Assert.Equal(30, Convert.ToInt32(t["PT_STATUS_SC"])));
            Assert.Equal((0m, 0m), (OnLoc(goods.Sku, goods.Dock), OnLoc(goods.Sku2, goods.Dock)));
            Assert.Equal((4m, 3m), (OnLoc(goods.Sku, goods.Loc), OnLoc(goods.Sku2, goods.Loc)));
            Assert.Equal(0m, Dec(Scalar("SELECT SUM(PUTAWAY_QTY) FROM inv_lot_loc_lpn_case WHERE OWNER_ID = @o AND LOC = @loc", new { o = goods.Owner, loc = goods.Loc })));
            // The whole receipt is put away: its putaway total and status, and its putaway step, complete.
            var receipt = Assert.Single(Rows("SELECT TOTAL_RECEIVED_QTY, TOTAL_PUTAWAY_QTY, PT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId }));
            // All 7 received are counted as put away, and the receipt's putaway status is 30.
            Assert.Equal((7m, 7m, 30), (Dec(receipt["TOTAL_RECEIVED_QTY"]), Dec(receipt["TOTAL_PUTAWAY_QTY"]), Convert.ToInt32(receipt["PT_STATUS_SC"])));
            // The process row of step 60 is also at 30.
            Assert.Equal(30, Convert.ToInt32(Scalar("SELECT PROCESS_STATUS FROM receipt_process_list WHERE RECEIPT_ID = @receiptId AND EXECUTE_RPSTEP_SC = 60", new { receiptId })));
        }

        /// <summary>
        /// BaseInfoService.PutawayConfirmNew, the RF putaway confirm, confirms the open putaway task of the pallet scanned on the
        /// location it is put on (no quantity: the whole task); the other pallets' tasks stay open, and more than a pallet's task is refused.
        /// </summary>
        [Fact]
        public async Task I7_an_rf_putaway_confirm_of_a_pallet_confirms_its_open_task_and_leaves_the_other_pallets_open()
        {
            // An RF confirm of one pallet with no quantity must close only that pallet's task, and
            // a quantity larger than a pallet's task must be refused.
            var goods = NewGoodsOfTwo();
            PutawayRule(goods);
            var receiptId = await ReceiveOnPallets(host.Client, goods);
            // The single AutoPutawayAsPossible result must be OK before the tasks are read.
            Assert.True((string)Assert.Single((JArray)await Post(host.Client, "ReceiptPutawayAppService/AutoPutawayAsPossible", new { receiptId }))["IS_OK"] == "Y");
            // Tasks are ordered by SKU and then by LPN, so pallets[0] and pallets[1] are Sku's two
            // pallets of 2.
            var pallets = Rows("SELECT LPN_ID FROM putaway_task_detail WHERE RECEIPT_ID = @receiptId ORDER BY SKU_ID, LPN_ID", new { receiptId }).Select(t => (string)t["LPN_ID"]).ToArray();
            // putawayqty is sent as a string. An empty string confirms the whole task, and a
            // number asks for that quantity.
            object Confirm(string lpn, string qty) => new { receiptId, lpnId = lpn, ownerId = goods.Owner, actualptLoc = goods.Loc, putawayqty = qty };

            var confirmed = await Post(host.Client, "BaseInfoService/PutawayConfirmNew", Confirm(pallets[0], ""));

            // This endpoint reports with EXEC_RESULT rather than IS_OK.
            Assert.True((string)confirmed["EXEC_RESULT"] == "Y", (string)confirmed["ERROR_MSG"]);
            // Only pallets[0]'s task moves to 30. The other three stay at 20, each status read by
            // its own LPN in pallets order.
            Assert.Equal(new[] { 30, 20, 20, 20 }, pallets.Select(p => Convert.ToInt32(Scalar("SELECT PT_STATUS_SC FROM putaway_task_detail WHERE RECEIPT_ID = @receiptId AND LPN_ID = @p", new { receiptId, p }))));
            // 9 is more than pallets[1]'s task of 2, so the confirm is refused. EXEC_RESULT is N,
            // and ERROR_MSG carries the message key itself.
            var refused = await Post(host.Client, "BaseInfoService/PutawayConfirmNew", Confirm(pallets[1], "9"));
            Assert.Equal(("N", "WebApiService_000064"), ((string)refused["EXEC_RESULT"], (string)refused["ERROR_MSG"]));
        }

        /// <summary>
        /// CreatePutawayTask and ConfirmPutaway on the whole receipt must send the tasks to the
        /// rule's location and move all stock off the dock.
        /// </summary>
        [Fact]
        public async Task I7_putaway_tasks_created_for_the_whole_receipt_go_to_the_rules_location_and_are_confirmed_there()
        {
            var goods = NewGoodsOfTwo();
            PutawayRule(goods);
            var receiptId = await ReceiveOnPallets(host.Client, goods);

            // Every result must be OK; CreatePutawayTask may answer more than one.
            Assert.All((JArray)await Post(host.Client, "ReceiptPutawayAppService/CreatePutawayTask", new { receiptId }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            // The tasks are summed per SKU, 4 and 3, because this test checks where the quantities
            // go, not how they are split into pallets.
            Assert.Equal(new[] { (goods.Sku, 4m), (goods.Sku2, 3m) }, Rows("SELECT SKU_ID, SUM(PUTAWAY_QTY) Q FROM putaway_task_detail WHERE RECEIPT_ID = @receiptId AND SUGGEST_LOC = @loc GROUP BY SKU_ID ORDER BY SKU_ID", new { receiptId, loc = goods.Loc })
                .Select(t => ((string)t["SKU_ID"], Dec(t["Q"]))));

            await Post(host.Client, "ReceiptPutawayAppService/ConfirmPutaway", new { receiptId });
            // After the confirm, goods.Loc holds all of both SKUs and the dock holds none.
            Assert.Equal((4m, 3m, 0m, 0m), (OnLoc(goods.Sku, goods.Loc), OnLoc(goods.Sku2, goods.Loc), OnLoc(goods.Sku, goods.Dock), OnLoc(goods.Sku2, goods.Dock)));
        }

        /// <summary>
        /// Of Sku's two putaway tasks, one is moved to another location and the other is cancelled
        /// before the rest are confirmed. The receipt is then part put away, and a second auto
        /// putaway and confirm finish it.
        /// </summary>
        [Fact]
        public async Task I8_a_putaway_task_is_moved_to_another_location_and_one_is_cancelled_before_the_rest_are_confirmed()
        {
            var goods = NewGoodsOfTwo();
            PutawayRule(goods);
            // NewGoods is used only for its Loc, a location other than the rule's, to move the
            // task to.
            var other = NewGoods().Loc;
            var receiptId = await ReceiveOnPallets(host.Client, goods);
            await Post(host.Client, "ReceiptPutawayAppService/AutoPutawayAsPossible", new { receiptId });
            // The GUIDs of Sku's two tasks, ordered by LPN. The first is moved and the second
            // cancelled.
            var pallets = Rows("SELECT GUID FROM putaway_task_detail WHERE RECEIPT_ID = @receiptId AND SKU_ID = @sku ORDER BY LPN_ID", new { receiptId, sku = goods.Sku }).Select(t => (string)t["GUID"]).ToArray();

            // ModifyPutawayTask takes the task's GUID as lineid and points it at other with its
            // full 2. CancelPutaway takes the receipt as ids and the GUID as lineids. These two
            // calls go through the service's full type name.
            await Post(host.Client, "SCM.WMS7.Service.InboundInfoService/ModifyPutawayTask", new { receiptid = receiptId, lineid = pallets[0], loc = other, qty = "2" });
            await Post(host.Client, "SCM.WMS7.Service.InboundInfoService/CancelPutaway", new { ids = receiptId, lineids = pallets[1] });

            // After the cancel, only one Sku task is left. It now goes to other, still open at 20,
            // with 2.
            var task = Assert.Single(Rows("SELECT TO_LOC, PUTAWAY_QTY, PT_STATUS_SC FROM putaway_task_detail WHERE RECEIPT_ID = @receiptId AND SKU_ID = @sku", new { receiptId, sku = goods.Sku }));
            Assert.Equal((other, 2m, 20), ((string)task["TO_LOC"], Dec(task["PUTAWAY_QTY"]), Convert.ToInt32(task["PT_STATUS_SC"])));
            Assert.Equal(new[] { 0m, 2m }, Rows("SELECT PUTAWAY_QTY FROM putaway_detail WHERE RECEIPT_ID = @receiptId AND RECEIPT_LINE_ID = 1 ORDER BY PUTAWAY_QTY", new { receiptId }).Select(p => Dec(p["PUTAWAY_QTY"])));

            await Post(host.Client, "ReceiptPutawayAppService/AutoConfirmAsPossible", new { receiptId });

            // For Sku, 2 are on other and the cancelled pallet's 2 are still on the dock, with
            // none on goods.Loc.
            Assert.Equal((2m, 2m, 0m), (OnLoc(goods.Sku, other), OnLoc(goods.Sku, goods.Dock), OnLoc(goods.Sku, goods.Loc)));
            // Sku2's tasks were neither moved nor cancelled, so all of its 3 reach goods.Loc.
            Assert.Equal((3m, 0m), (OnLoc(goods.Sku2, goods.Loc), OnLoc(goods.Sku2, goods.Dock)));
            (decimal, int) Putaway() => Rows("SELECT TOTAL_PUTAWAY_QTY, PT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId }).Select(r => (Dec(r["TOTAL_PUTAWAY_QTY"]), Convert.ToInt32(r["PT_STATUS_SC"]))).Single();
            // 2 + 3 = 5 of the 7 received are put away, so the receipt's putaway status stays at
            // 20.
            Assert.Equal((5m, 20), Putaway());

            // The cancelled pallet is put away again: the whole receipt is then put away.
            foreach (var step in new[] { "ReceiptPutawayAppService/AutoPutawayAsPossible", "ReceiptPutawayAppService/AutoConfirmAsPossible" })
                await Post(host.Client, step, new { receiptId });
            // The second pass makes a task only for the cancelled pallet and moves its 2 from the
            // dock to goods.Loc.
            Assert.Equal((0m, 2m), (OnLoc(goods.Sku, goods.Dock), OnLoc(goods.Sku, goods.Loc)));
            // The receipt is fully put away: 7 at 30.
            Assert.Equal((7m, 30), Putaway());
        }

        /// <summary>
        /// Puts Sku under serial control with a receiving check on PO receipts and imports two
        /// serials onto its line. The check must accept them and refuse a serial that is not on the
        /// receipt. A serial captured on the RF form is then edited, and receiving moves the
        /// imported serials to their received status.
        /// </summary>
        [Fact]
        public async Task I9_serials_imported_onto_a_receipt_pass_its_check_and_are_received_and_a_captured_one_is_corrected()
        {
            // Sku is serial-controlled on receiving PO receipts (its serial rule checks that a serial is on the receipt).
            var goods = NewGoodsOfTwo();
            var rule = "SR" + goods.Sku;
            // One Exec runs several statements separated by semicolons. They set the owner's
            // SERIAL_CONTROL, flag Sku's rule as serial with the new rule id, and create that rule
            // with a receiving-check row for PO receipts.
            Exec("UPDATE owner SET SERIAL_CONTROL = '40' WHERE OWNER_ID = @o; UPDATE sku_rule SET IS_SERIAL = 'Y', SERIAL_RULE_ID = @rule WHERE OWNER_ID = @o AND SKU_ID = @s;"
                 + "INSERT INTO serial_rule (SERIAL_RULE_ID, SERIAL_BUSINESS) VALUES (@rule, '10'); INSERT INTO serial_rule_receipt_type (RULE_ID, LINE_ID, RECEIPT_TYPE_SC, IS_RECEIVING_CHECK) VALUES (@rule, 1, 'PO', 'Y')",
                new { o = goods.Owner, s = goods.Sku, rule });
            var receiptId = await CreateReceipt(host.Client, goods, (goods.Sku, 2m), (goods.Sku2, 1m));
            var serials = new[] { goods.Sku + "-A", goods.Sku + "-B" };

            // Each item is a dictionary because it carries a "$type" entry, a key an anonymous
            // type cannot have. It names the DTO type, ReceiptSerialDetailEditDTO. The answer
            // lists failed rows, so the empty answer checked next means both were saved.
            var failed = await Post(host.Client, "SCM.WMS7.Service.InboundInfoService/SaveImportReceiptSerialDetail", new
            {
                id = receiptId,
                objectList = serials.Select(n => new Dictionary<string, object> { ["$type"] = "ReceiptSerialDetailEditDTO", ["SKU_ID"] = goods.Sku, ["SERIAL_NO"] = n, ["RECEIPT_LINE_ID"] = 1 })
            });

            Assert.Empty(failed);
            // Serials joins each row as number:status:owner, ordered by serial number, so one
            // string comparison covers the whole set.
            string Serials() => string.Join(",", Rows("SELECT SERIAL_NO, SERIAL_STATUS, OWNER_ID FROM receipt_serial_detail WHERE RECEIPT_ID = @receiptId ORDER BY SERIAL_NO", new { receiptId }).Select(r => $"{r["SERIAL_NO"]}:{r["SERIAL_STATUS"]}:{r["OWNER_ID"]}"));
            // Both imported serials are at 10 under the goods' owner.
            Assert.Equal($"{serials[0]}:10:{goods.Owner},{serials[1]}:10:{goods.Owner}", Serials());
            // The receiving check takes the imported serials and refuses one that is not on the receipt.
            object Check(params string[] list) => new object[]
            {
                new { method = "SetProcessData", args = new { ownerId = goods.Owner, skuId = goods.Sku, orderId = receiptId } },
                new { method = "SetSerialData", args = new { serialList = list, receiptType = "PO" } },
                new { method = "CheckSerial", args = new { } }
            };
            // The request is a list of method/args pairs: set the process data, set the serial
            // list for a PO receipt, then check. With both imported serials the check passes.
            await Post(host.Client, "CheckReceiptSerialService", Check(serials));
            // Swapping in the -Z serial, which is not on the receipt, makes the check fail, and
            // the body carries Processor_Serial_000003.
            var refused = await TryPost(host.Client, "CheckReceiptSerialService", Check(serials[0], goods.Sku + "-Z"));
            Assert.False(refused.ok);
            Assert.Contains("Processor_Serial_000003", refused.text);

            // A serial captured on the RF form is corrected and marked for resending.
            await Post(host.Client, "BaseInfoService/CheckSerialReceiptAfter", new { ownerId = goods.Owner, serialEntities = new[] { new { SERIAL_NO = goods.Sku + "-C" } }, serial1 = "", orderId = receiptId, skuId = goods.Sku });
            // CheckSerialReceiptAfter records the RF-captured serial -C in the serial history
            // table. Its SERIAL_GUID is the key the Edit call needs.
            var captured = (string)Scalar("SELECT SERIAL_GUID FROM receipt_serial_detail_history WHERE RECEIPT_ID = @receiptId AND SERIAL_NO = @n", new { receiptId, n = goods.Sku + "-C" });
            // Edit renames -C to -D. The row must then have IS_EDI_SYNC_FLG N.
            await Post(host.Client, "ReceiptSerialDetailHistoryService/Edit", new { SERIAL_GUID = captured, SERIAL_NO = goods.Sku + "-D", RECEIPT_ID = receiptId, OWNER_ID = goods.Owner, SKU_ID = goods.Sku });
            Assert.Equal((goods.Sku + "-D", "N"), Rows("SELECT SERIAL_NO, IS_EDI_SYNC_FLG FROM receipt_serial_detail_history WHERE SERIAL_GUID = @captured", new { captured }).Select(r => ((string)r["SERIAL_NO"], (string)r["IS_EDI_SYNC_FLG"])).Single());

            // Received, the imported serials are received with the line.
            await Post(host.Client, "ArrivalService/BatchExecute", new { datas = new[] { new { RECEIPT_ID = receiptId } } });
            // After arrival and receiving on pallets, both imported serials move from 10 to 30.
            await ReceiveOnPallets(host.Client, goods, receiptId);
            Assert.Equal($"{serials[0]}:30:{goods.Owner},{serials[1]}:30:{goods.Owner}", Serials());
        }

        /// <summary>
        /// Saves one serial for each of the receipt's two lines in one call. Each serial must be
        /// stored on its own line with its SKU and the owner, under a distinct GUID.
        /// </summary>
        [Fact]
        public async Task I9_serials_saved_on_a_receipts_serial_form_are_stored_each_on_its_line()
        {
            var goods = NewGoodsOfTwo();
            var receiptId = await CreateReceipt(host.Client, goods);

            // Unlike the import call, each item carries RECEIPT_ID itself, and no id is passed
            // beside objectList.
            var failed = await Post(host.Client, "SCM.WMS7.Service.InboundInfoService/SaveReceiptSerialDetail", new
            {
                objectList = new[] { (goods.Sku, 1), (goods.Sku2, 2) }.Select(l => new Dictionary<string, object> { ["$type"] = "ReceiptSerialDetailEditDTO", ["RECEIPT_ID"] = receiptId, ["SKU_ID"] = l.Item1, ["SERIAL_NO"] = l.Item1 + "-S", ["RECEIPT_LINE_ID"] = l.Item2 })
            });

            Assert.Empty(failed);
            var rows = Rows("SELECT SERIAL_GUID, RECEIPT_LINE_ID, SKU_ID, SERIAL_NO, OWNER_ID FROM receipt_serial_detail WHERE RECEIPT_ID = @receiptId ORDER BY RECEIPT_LINE_ID", new { receiptId });
            Assert.Equal(new[] { (1m, goods.Sku, goods.Sku + "-S", goods.Owner), (2m, goods.Sku2, goods.Sku2 + "-S", goods.Owner) }, rows.Select(r => (Dec(r["RECEIPT_LINE_ID"]), (string)r["SKU_ID"], (string)r["SERIAL_NO"], (string)r["OWNER_ID"])));
            // Two distinct SERIAL_GUIDs show that each saved serial got its own key.
            Assert.Equal(2, rows.Select(r => (string)r["SERIAL_GUID"]).Distinct().Count());
        }

        [Fact]
        public async Task I10_received_goods_are_distributed_straight_to_an_open_order_line_as_its_allocation()
        {
            // The receipt's first line received on its two pallets of 2, and an open order of 3 of the same SKU.
            var goods = NewGoodsOfTwo();
            // SalesOrderFlow runs before any sales order of this owner is created.
            await SalesOrderFlow(host.Client, goods);
            var receiptId = await ReceiveOnPallets(host.Client, goods);
            var orderId = Key("SO");
            await Post(host.Client, "ShippingOrderService/CreateOrder", new { SHIPPING_ORDER_ID = orderId, OWNER_ID = goods.Owner, ORDER_TYPE_SC = "SO", ShippingOrderDetailList = new[] { new { SKU_ID = goods.Sku, ORDER_QTY = 3m } } });

            var result = Assert.Single((JArray)await Post(host.Client, "SCM.WMS7.Service.InboundInfoService/DistributeOnly", new
            {
                id = receiptId, lineId = 1,
                details = new[] { new { SHIPPING_ORDER_ID = orderId, LINE_ID = 1, OWNER_ID = goods.Owner, SKU_ID = goods.Sku, DISTRIBUTE_QTY = 3 } }
            }));

            Assert.True((string)result["IS_OK"] == "Y", (string)result["ERROR_MSG"]);
            var picks = Rows("SELECT ALLOCATED_QTY, LOC, LPN_ID, PICK_UDF3 FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @orderId", new { orderId });
            Assert.Equal(3m, picks.Sum(p => Dec(p["ALLOCATED_QTY"])));
            var pallets = Rows("SELECT LPN_ID FROM receipt_detail_history WHERE RECEIPT_ID = @receiptId AND RECEIPT_LINE_ID = 1", new { receiptId }).Select(h => (string)h["LPN_ID"]).ToList();
            Assert.All(picks, p => Assert.Equal((goods.Dock, true, receiptId), ((string)p["LOC"], pallets.Contains((string)p["LPN_ID"]), (string)p["PICK_UDF3"])));
            // The order is at 20 with 3 allocated.
            Assert.Equal((20, 3m), Rows("SELECT ORDER_STATUS_SC, TOTAL_ALLOCATED_QTY FROM shipping_order WHERE SHIPPING_ORDER_ID = @orderId", new { orderId }).Select(o => (Convert.ToInt32(o["ORDER_STATUS_SC"]), Dec(o["TOTAL_ALLOCATED_QTY"]))).Single());
            Assert.Equal(new[] { 30, 10 }, Rows("SELECT DISTRIBUTE_STATUS_SC FROM receipt_detail WHERE RECEIPT_ID = @receiptId ORDER BY LINE_ID", new { receiptId }).Select(l => Convert.ToInt32(l["DISTRIBUTE_STATUS_SC"])));
        }

        [Fact]
        public async Task I10_received_goods_distributed_into_one_container_for_two_orders_are_packed_into_it_for_each_order()
        {
            // The receipt's first line (4) received, two open orders of one customer, 1 and 2 of the same SKU, and that customer's container.
            var goods = NewGoodsOfTwo();
            await SalesOrderFlow(host.Client, goods);
            var receiptId = await ReceiveOnPallets(host.Client, goods);
            var customer = Key("CU");
            // The customer is seeded with zero pallet volume and weight limits.
            Exec("INSERT INTO customer (CUSTOMER_ID, CUSTOMER_NAME, PALLET_VOLUME_LIMIT, PALLET_WEIGHT_LIMIT) VALUES (@customer, @customer, 0, 0)", new { customer });
            // SysCodes seeds the ShippingContainerStatus codes, and NumberRule on the next line
            // seeds numbering for containers, before any container is created.
            await SysCodes(host.Client, "ShippingContainerStatus", 10, 25, 30, 40, 50, 60);
            NumberRule("SHIPPING_CONTAINER", "SC");
            // BatchCreate answers the new container ids. Assert.Single requires exactly one, which
            // is cast to the id string.
            var container = (string)Assert.Single((JArray)await Post(host.Client, "ShippingContainerService/BatchCreate", new { dtoList = new[] { new { CUSTOMER_ID = customer, CONTAINER_CREATION_MODE = "10" } } }));
            var orders = new[] { (Key("SO"), 1m), (Key("SO"), 2m) };
            foreach (var (orderId, qty) in orders)
                await Post(host.Client, "ShippingOrderService/CreateOrder", new { SHIPPING_ORDER_ID = orderId, OWNER_ID = goods.Owner, CUSTOMER_ID = customer, ORDER_TYPE_SC = "SO", ShippingOrderDetailList = new[] { new { SKU_ID = goods.Sku, ORDER_QTY = qty } } });

            // Both order lines name the same customer and container, with 1 and 2 to distribute.
            var result = Assert.Single((JArray)await Post(host.Client, "SCM.WMS7.Service.InboundInfoService/DistributeOnly", new
            {
                id = receiptId, lineId = 1,
                details = orders.Select(o => new { SHIPPING_ORDER_ID = o.Item1, LINE_ID = 1, OWNER_ID = goods.Owner, SKU_ID = goods.Sku, CUSTOMER_ID = customer, SHIPPING_CONTAINER_ID = container, DISTRIBUTE_QTY = o.Item2 })
            }));

            Assert.True((string)result["IS_OK"] == "Y", (string)result["ERROR_MSG"]);
            // Packed quantities are summed per order and ordered by that sum, so (first order, 1)
            // comes before (second order, 2), the order of the orders array.
            var packed = Rows("SELECT SHIPPING_ORDER_ID, SUM(SCONTAINER_QTY) AS QTY FROM shipping_container_detail WHERE SHIPPING_CONTAINER_ID = @container GROUP BY SHIPPING_ORDER_ID ORDER BY SUM(SCONTAINER_QTY)", new { container });
            Assert.Equal(orders, packed.Select(p => ((string)p["SHIPPING_ORDER_ID"], Dec(p["QTY"]))));
        }

        [Fact]
        public async Task I10_an_order_line_wanting_more_than_the_received_pallets_hold_is_given_all_they_hold()
        {
            // The receipt's first line received on its two pallets of 2, and an open order of 5 of the same SKU.
            var goods = NewGoodsOfTwo();
            await SalesOrderFlow(host.Client, goods);
            var receiptId = await ReceiveOnPallets(host.Client, goods);
            var orderId = Key("SO");
            await Post(host.Client, "ShippingOrderService/CreateOrder", new { SHIPPING_ORDER_ID = orderId, OWNER_ID = goods.Owner, ORDER_TYPE_SC = "SO", ShippingOrderDetailList = new[] { new { SKU_ID = goods.Sku, ORDER_QTY = 5m } } });

            var result = Assert.Single((JArray)await Post(host.Client, "SCM.WMS7.Service.InboundInfoService/DistributeOnly", new
            {
                id = receiptId, lineId = 1,
                details = new[] { new { SHIPPING_ORDER_ID = orderId, LINE_ID = 1, OWNER_ID = goods.Owner, SKU_ID = goods.Sku, DISTRIBUTE_QTY = 5 } }
            }));

            // The call still answers OK even though it gives less than asked.
            Assert.True((string)result["IS_OK"] == "Y", (string)result["ERROR_MSG"]);
            // 2 + 2 = 4 is the cap, both on the pick rows and on the order total on the next line.
            Assert.Equal(4m, Rows("SELECT ALLOCATED_QTY FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @orderId", new { orderId }).Sum(p => Dec(p["ALLOCATED_QTY"])));
            Assert.Equal(4m, Dec(Scalar("SELECT TOTAL_ALLOCATED_QTY FROM shipping_order WHERE SHIPPING_ORDER_ID = @orderId", new { orderId })));
        }

        /// <summary>
        /// Two spraying entries of 2 each, with lot attribute A and B, are applied to Sku's
        /// received pallets of 2. Each entry must mark one whole pallet.
        /// </summary>
        [Fact]
        public async Task I10_two_spraying_entries_of_one_vendor_each_mark_one_received_pallet_with_their_own_attribute()
        {
            // The receipt's first line received on its two pallets of 2; the entries are 2 "A" and 2 "B" of the same (no) vendor.
            var goods = NewGoodsOfTwo();
            var receiptId = await ReceiveOnPallets(host.Client, goods);

            // ReceviedQty, spelled as it stands, gives each entry its quantity, and SkuLot carries
            // the attribute to write.
            await Post(host.Client, "ZaldafenService/UpdateLotAttribute", new
            {
                receiptId, skuId = goods.Sku,
                skuLot = new[] { ("A", 2m), ("B", 2m) }.Select(e => new { SkuLot = new { LOT_ATTR04 = e.Item1 }, ReceviedQty = e.Item2 })
            });

            var marked = Rows("SELECT LOT_ATTR04, RECEIVED_QTY FROM receipt_detail_history WHERE RECEIPT_ID = @receiptId AND SKU_ID = @sku ORDER BY LOT_ATTR04", new { receiptId, sku = goods.Sku });
            // History is ordered by LOT_ATTR04: one pallet row with A and 2, one with B and 2. A
            // pallet left unmarked or marked twice would fail this.
            Assert.Equal(new[] { ("A", 2m), ("B", 2m) }, marked.Select(r => ((string)r["LOT_ATTR04"], Dec(r["RECEIVED_QTY"]))));
        }

        /// <summary>
        /// Copies a new receipt, then part receives the original and splits it. The original keeps
        /// what was received, and a new receipt takes the rest.
        /// </summary>
        [Fact]
        public async Task I11_a_receipt_of_two_lines_is_copied_and_a_part_received_one_is_split_into_the_received_part_and_a_new_receipt_for_the_rest()
        {
            var goods = NewGoodsOfTwo();
            var original = await CreateReceipt(host.Client, goods);

            // The copy's new id is answered beside the result.
            var copy = (string)(await Post(host.Client, "SCM.WMS7.Service.InboundInfoService/CopyReceiptInfo", new { id = original }))["newId"];

            // The copy must be the owner's only receipt other than the original, and its id must
            // equal the newId the copy call answered.
            Assert.Equal(copy, (string)Scalar("SELECT RECEIPT_ID FROM receipt WHERE OWNER_ID = @o AND RECEIPT_ID <> @original", new { o = goods.Owner, original }));
            // The copy starts at 10 with the same lines, 4 of Sku and 3 of Sku2.
            Assert.Equal(10, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @copy", new { copy })));
            Assert.Equal(new[] { (goods.Sku, 4m), (goods.Sku2, 3m) }, Rows("SELECT SKU_ID, EXPECTED_QTY FROM receipt_detail WHERE RECEIPT_ID = @copy ORDER BY LINE_ID", new { copy })
                .Select(l => ((string)l["SKU_ID"], Dec(l["EXPECTED_QTY"]))));

            // Of the original, one pallet of 2 of Sku is received: the receipt is part received.
            await Post(host.Client, "ArrivalService/BatchExecute", new { datas = new[] { new { RECEIPT_ID = original } } });
            // The original is palletized after arrival so that one pallet can be received on its
            // own.
            await Post(host.Client, "ReceiptPalletizedAppService/AutoPalletizedAsPossible", new { receiptId = original });
            // The smallest LINE_ID among Sku's pallet rows picks one of its two pallets of 2.
            var pallet = (string)Scalar("SELECT MIN(LINE_ID) FROM receipt_detail_lpn WHERE RECEIPT_ID = @original AND SKU_ID = @sku", new { original, sku = goods.Sku });
            await Post(host.Client, "ReceiptReceivingAppService/AutoReceivingAsPossible", new { receiptId = original, palletizedlineIds = new[] { pallet } });

            // Split answers the new receipt's id as a plain string.
            var rest = (string)await Post(host.Client, "ReceiptService/Split", new { receiptId = original });

            var lines = Rows("SELECT RECEIPT_ID, SKU_ID, EXPECTED_QTY, RECEIVED_QTY FROM receipt_detail WHERE RECEIPT_ID IN (@original, @rest) ORDER BY RECEIPT_ID, LINE_ID", new { original, rest });
            Assert.Equal(new[] { (original, goods.Sku, 2m, 2m), (rest, goods.Sku, 2m, 0m), (rest, goods.Sku2, 3m, 0m) },
                lines.Select(l => ((string)l["RECEIPT_ID"], (string)l["SKU_ID"], Dec(l["EXPECTED_QTY"]), Dec(l["RECEIVED_QTY"]))));
            // The original is at 40 and the new receipt at 10.
            Assert.Equal((40, 10), (Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @original", new { original })), Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @rest", new { rest }))));
        }

        /// <summary>The two lines of a created receipt take a tally rules id with a quote and their group.</summary>
        [Fact]
        public async Task I12_a_receipts_two_lines_take_a_tally_rules_id_with_a_quote_and_their_tally_group()
        {
            // GetGroupIdsUpdateDetail updates both lines of the receipt with one tally rules id
            // and sends an empty ruleDetailList. Both lines must get the same id and group.
            var goods = NewGoodsOfTwo();
            var receiptId = await CreateReceipt(host.Client, goods);
            // The apostrophe in the rules id must reach both lines unchanged, which the last
            // assert compares.
            var rules = "TR O'Neil " + goods.Sku;

            await Post(host.Client, "TallyRuleService/GetGroupIdsUpdateDetail", new
            {
                detailList = new[] { (goods.Sku, 1), (goods.Sku2, 2) }.Select(l => new { RECEIPT_ID = receiptId, LINE_ID = l.Item2, OWNER_ID = goods.Owner, SKU_ID = l.Item1 }),
                ruleDetailList = new object[0], tallyRulesId = rules, wh = new { WH_ID = Warehouse, WH_GID = Warehouse }
            });

            // Both lines carry the rules id exactly as sent, with group Y1.
            Assert.Equal(new[] { (rules, "Y1"), (rules, "Y1") }, Rows("SELECT TALLY_RULES_ID, TALLY_GROUP_ID FROM receipt_detail WHERE RECEIPT_ID = @receiptId ORDER BY LINE_ID", new { receiptId })
                .Select(l => ((string)l["TALLY_RULES_ID"], (string)l["TALLY_GROUP_ID"])));
        }

        /// <summary>
        /// Seeds a shipping order of two lines, SA 4 and SB 6, and a carton, then creates and edits
        /// a tally work order and packs one case. An over-pack must be refused. A second case is
        /// added, and the first is moved to another carton type.
        /// </summary>
        [Fact]
        public async Task I12_a_tally_work_order_of_two_lines_is_edited_and_packed_into_a_case_of_its_carton_and_over_packing_is_refused()
        {
            var (order, carton) = (Key("SO"), Key("CT"));
            // The order header and lines are written straight to the tables, so this test needs no
            // goods or owner.
            Exec("INSERT INTO shipping_order (SHIPPING_ORDER_ID, ORDER_STATUS_SC, TOTAL_ORDER_QTY) VALUES (@order, 10, 10)", new { order });
            Exec("INSERT INTO shipping_order_detail (SHIPPING_ORDER_ID, LINE_ID, SKU_ID, ORDER_QTY, UOM_ID, ORDER_STATUS_SC) VALUES (@order, 1, 'SA', 4, 'EA', 10), (@order, 2, 'SB', 6, 'EA', 10)", new { order });
            // The carton is 10 × 20 × 30 with VOLUME stored as 0 and a tare of 1.5. The plan's
            // VOLUME of 6000 checked below is 10 × 20 × 30, taken from the dimensions rather than
            // from this VOLUME.
            Exec("INSERT INTO carton (CARTON_ID, IS_ACTIVE, LENGTH, WIDTH, HEIGHT, VOLUME, GROSS_WGT, NET_WGT, TARE_WGT) VALUES (@carton, 'Y', 10, 20, 30, 0, 0, 0, 1.5)", new { carton });
            // INSERT IGNORE leaves an existing WORK_ORDER_ID generator row alone, so the seed does
            // not fail on a duplicate key when the row is already there.
            Exec("INSERT IGNORE INTO next_number_gen (KEY_NAME, ALPHA_PREFIX, BUFFER_SIZE, IS_DATE_BASED, IS_GUID, IS_INCREASE_LENGTH, IS_REF_TO_TABLE, IS_RESET_MONTH, IS_RESET_YEAR, LEADING_ZEROS, NEXT_NUMBER, TOTAL_LENGTH, WH_ID)"
                 + " VALUES ('WORK_ORDER_ID', 'TW', 1, 'N', 'N', 'Y', 'N', 'N', 'N', 'Y', 0, 8, @wh)", new { wh = Warehouse });

            // The work order is created from the shipping order, and its id is read back by
            // SHIPPING_ORDER_ID on the next line.
            await Post(host.Client, "LorrovexService/CreateTallyWorkOrder", new { shippingOrderId = order });
            var workOrder = (string)Scalar("SELECT WORK_ORDER_ID FROM tally_work_order WHERE SHIPPING_ORDER_ID = @order", new { order });
            // SaveTallyOrder writes the customer name and remark. IsOnlySaveUdf false sends the
            // whole DTO, and IS_OK must be Y.
            var saved = await Post(host.Client, "LorrovexService/SaveTallyOrder", new { dto = new { WORK_ORDER_ID = workOrder, SHIPPING_ORDER_ID = order, WORK_STATUS = 10, CUSTOMER_NAME = "Tally customer", WORK_ORDER_REMARK = "two lines" }, IsOnlySaveUdf = false });
            Assert.Equal("Y", (string)saved["IS_OK"]);
            // The list query filtered by the work order id must return exactly one row, with the
            // saved name, remark and order id.
            var listed = Assert.Single(await Post(host.Client, "LorrovexService/GetTallyWorkOrders", new { searchParameters = new { QueryModel = new { Items = new[] { new { Field = "WORK_ORDER_ID", Method = "Equal", Value = workOrder } } }, PageInfo = new { CurrentPage = 1, PageSize = 10 } } }));
            Assert.Equal(("Tally customer", "two lines", order), ((string)listed["CUSTOMER_NAME"], (string)listed["WORK_ORDER_REMARK"], (string)listed["SHIPPING_ORDER_ID"]));
            await Post(host.Client, "TallyWorkPackingPlanService/BatchCreate", new
            {
                editDtos = new[] { new { WORK_ORDER_ID = workOrder, CASE_ID = workOrder + "-1", CASE_TYPE = carton, CREATE_MODE = "SPU", IS_CHILD_CASE_ID = "N", SEQ_NO = 1 } },
                datas = new[] { new { WORK_ORDER_ID = workOrder, ORDER_LINE_ID = 1, PACKING_QTY = 2 }, new { WORK_ORDER_ID = workOrder, ORDER_LINE_ID = 2, PACKING_QTY = 6 } },
                isAllMak = true
            });

            var head = Assert.Single(Rows("SELECT CUSTOMER_NAME, WORK_ORDER_REMARK, WORK_STATUS, TOTAL_CASE_QTY FROM tally_work_order WHERE WORK_ORDER_ID = @workOrder", new { workOrder }));
            // The header keeps the saved name and remark, is at 15, and counts one case.
            Assert.Equal(("Tally customer", "two lines", 15, 1m), ((string)head["CUSTOMER_NAME"], (string)head["WORK_ORDER_REMARK"], Convert.ToInt32(head["WORK_STATUS"]), Dec(head["TOTAL_CASE_QTY"])));
            var plan = Assert.Single(Rows("SELECT GUID, CASE_TYPE, WORK_STATUS, VOLUME, TARE_WGT FROM tally_work_packing_plan WHERE WORK_ORDER_ID = @workOrder", new { workOrder }));
            // The plan takes the carton as its type and is at 10. VOLUME is 10 × 20 × 30 = 6000
            // and TARE_WGT is the carton's 1.5.
            Assert.Equal((carton, 10, 6000m, 1.5m), ((string)plan["CASE_TYPE"], Convert.ToInt32(plan["WORK_STATUS"]), Dec(plan["VOLUME"]), Dec(plan["TARE_WGT"])));
            var packed = Rows("SELECT SKU_ID, PACKING_QTY, CASE_ID FROM tally_packing_plan_detail WHERE WORK_ORDER_ID = @workOrder ORDER BY ORDER_LINE_ID", new { workOrder });
            // Both packed rows are in case -1: SA with 2 and SB with 6.
            Assert.Equal(new[] { ("SA", 2m), ("SB", 6m) }, packed.Select(l => ((string)l["SKU_ID"], Dec(l["PACKING_QTY"]))).ToArray());
            Assert.All(packed, l => Assert.Equal(workOrder + "-1", l["CASE_ID"]));
            var lines = Rows("SELECT CAN_PACKING_QTY, COMPLETE_PACKING_QTY, WORK_STATUS FROM tally_work_order_detail WHERE WORK_ORDER_ID = @workOrder ORDER BY LINE_ID", new { workOrder });
            Assert.Equal(new[] { (2m, 2m, 15), (0m, 6m, 20) }, lines.Select(l => (Dec(l["CAN_PACKING_QTY"]), Dec(l["COMPLETE_PACKING_QTY"]), Convert.ToInt32(l["WORK_STATUS"]))).ToArray());
            var over = await TryPost(host.Client, "TallyWorkPackingPlanDetailService/Create", new { WORK_ORDER_ID = workOrder, ORDER_LINE_ID = 1, PACKING_PLAN_GUID = (string)plan["GUID"], PACKING_QTY = 3 });
            Assert.False(over.ok);
            Assert.Contains("包装数有误", over.text);

            // A second case of the carton, then the first case is edited to another carton: it is numbered in its new
            // type and the carton's remaining case is renumbered 1.
            var carton2 = Key("CT");
            // The second carton is 20 × 20 × 20 with a tare of 2.
            Exec("INSERT INTO carton (CARTON_ID, IS_ACTIVE, LENGTH, WIDTH, HEIGHT, VOLUME, GROSS_WGT, NET_WGT, TARE_WGT) VALUES (@carton2, 'Y', 20, 20, 20, 0, 0, 0, 2)", new { carton2 });
            await Post(host.Client, "TallyWorkPackingPlanService/BatchCreate", new
            {
                editDtos = new[] { new { WORK_ORDER_ID = workOrder, CASE_ID = workOrder + "-2", CASE_TYPE = carton, CREATE_MODE = "SPU", IS_CHILD_CASE_ID = "N", SEQ_NO = 2 } },
                datas = new[] { new { WORK_ORDER_ID = workOrder, ORDER_LINE_ID = 1, PACKING_QTY = 2 } },
                isAllMak = true
            });
            // The first case, found by its plan GUID, is changed to carton2 and keeps its SEQ_NO
            // of 1.
            await Post(host.Client, "LorrovexService/ModifyTallyPackingPlan", new { packingPlan = new { GUID = (string)plan["GUID"], WORK_ORDER_ID = workOrder, CASE_ID = workOrder + "-1", CASE_TYPE = carton2, CREATE_MODE = "SPU", IS_CHILD_CASE_ID = "N", SEQ_NO = 1 } });
            // Each case is numbered within its carton type. Case -1 is the first of carton2, and
            // case -2 is now the only case of carton, so it goes from 2 to 1.
            Assert.Equal(new[] { (workOrder + "-1", carton2, 1m), (workOrder + "-2", carton, 1m) }, Rows("SELECT CASE_ID, CASE_TYPE, SEQ_NO FROM tally_work_packing_plan WHERE WORK_ORDER_ID = @workOrder ORDER BY CASE_ID", new { workOrder })
                .Select(p => ((string)p["CASE_ID"], (string)p["CASE_TYPE"], Dec(p["SEQ_NO"]))));
        }

        /// <summary>
        /// ModifyReceiptDetailUdf gives each of the two lines its own UDF1 and remark in one call.
        /// Every result must be OK, and each line's values must land in its own receipt_detail_udf
        /// row.
        /// </summary>
        [Fact]
        public async Task I1_the_udf_values_given_to_a_receipts_two_lines_are_stored_on_each_line()
        {
            var goods = NewGoodsOfTwo();
            var receiptId = await CreateReceipt(host.Client, goods);

            var results = (JArray)await Post(host.Client, "ReceiptService/ModifyReceiptDetailUdf", new
            {
                receiptDetailUdfList = new[] { new { RECEIPT_ID = receiptId, LINE_ID = 1m, RD_UDF1 = "first", RD_REMARK = "line one" }, new { RECEIPT_ID = receiptId, LINE_ID = 2m, RD_UDF1 = "second", RD_REMARK = "line two" } }
            });

            Assert.All(results, r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            var udfs = Rows("SELECT RD_UDF1, RD_REMARK FROM receipt_detail_udf WHERE RECEIPT_ID = @receiptId ORDER BY LINE_ID", new { receiptId });
            Assert.Equal(new[] { ("first", "line one"), ("second", "line two") }, udfs.Select(u => ((string)u["RD_UDF1"], (string)u["RD_REMARK"])));
        }

        [Fact]
        public async Task I1_the_external_ids_given_to_a_receipt_and_one_of_its_two_lines_are_stored_and_the_other_line_keeps_its_own()
        {
            var goods = NewGoodsOfTwo();
            var receiptId = await CreateReceipt(host.Client, goods);

            var result = await Post(host.Client, "BaseInfoService/UpdateReceiptExternalInfo", new
            {
                receiptEditDto = new { RECEIPT_ID = receiptId, EXTERNAL_RECEIPT_ID = "E" + receiptId, ReceiptDetailList = new[] { new { LINE_ID = 2m, EXTERNAL_LINE_ID = 20m, PO_LINE_ID = 7m } } }
            });

            Assert.True((string)result["IS_OK"] == "Y", (string)result["ERROR_MSG"]);
            var lines = Rows("SELECT EXTERNAL_RECEIPT_ID, EXTERNAL_LINE_ID, PO_LINE_ID FROM receipt_detail WHERE RECEIPT_ID = @receiptId ORDER BY LINE_ID", new { receiptId });
            Assert.Equal(new[] { ("E" + receiptId, 0m, 0m), ("E" + receiptId, 20m, 7m) }, lines.Select(l => ((string)l["EXTERNAL_RECEIPT_ID"], Dec(l["EXTERNAL_LINE_ID"]), Dec(l["PO_LINE_ID"]))));
            Assert.Equal("E" + receiptId, Scalar("SELECT EXTERNAL_RECEIPT_ID FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId }));
        }

        /// <summary>
        /// Saves two dock appointments of one receipt in one call, each with its own dock, driver
        /// and quantity, and reads them back in line order.
        /// </summary>
        [Fact]
        public async Task I2_two_dock_appointments_of_a_receipt_keep_their_dock_driver_and_quantity()
        {
            var goods = NewGoodsOfTwo();
            var receiptId = await CreateReceipt(host.Client, goods);

            // The answer lists refused rows, so the empty array checked next means both
            // appointments were saved.
            var refused = (JArray)await Post(host.Client, "SCM.WMS7.Service.InboundInfoService/SaveAppointmentDetail", new
            {
                objectList = new[]
                {
                    new { RECEIPT_ID = receiptId, APPOINTMENT_ID = receiptId + "-1", DOCK_ID = "D1", DRIVER_NAME = "Driver one", APPOINTMENT_QTY = 4m },
                    new { RECEIPT_ID = receiptId, APPOINTMENT_ID = receiptId + "-2", DOCK_ID = "D2", DRIVER_NAME = "Driver two", APPOINTMENT_QTY = 3m }
                }
            });

            Assert.Empty(refused);
            var booked = Rows("SELECT APPOINTMENT_ID, DOCK_ID, DRIVER_NAME, APPOINTMENT_QTY FROM receipt_appointment_detail WHERE RECEIPT_ID = @receiptId ORDER BY LINE_ID", new { receiptId });
            // Each appointment keeps its own dock, driver and quantity: 4 on D1 and 3 on D2.
            Assert.Equal(new[] { (receiptId + "-1", "D1", "Driver one", 4m), (receiptId + "-2", "D2", "Driver two", 3m) },
                booked.Select(b => ((string)b["APPOINTMENT_ID"], (string)b["DOCK_ID"], (string)b["DRIVER_NAME"], Dec(b["APPOINTMENT_QTY"]))));
        }

        /// <summary>
        /// Saves two appointments of one receipt at docks D1 and D2. One execution call then sets
        /// one to 20 and the other to 30, each with its actual dock.
        /// </summary>
        [Fact]
        public async Task I2_of_two_appointments_of_a_receipt_one_is_booked_and_the_other_arrives_each_at_its_own_dock()
        {
            var goods = NewGoodsOfTwo();
            var receiptId = await CreateReceipt(host.Client, goods);
            Assert.Empty((JArray)await Post(host.Client, "SCM.WMS7.Service.InboundInfoService/SaveAppointmentDetail", new
            {
                objectList = new[]
                {
                    new { RECEIPT_ID = receiptId, APPOINTMENT_ID = receiptId + "-1", DOCK_ID = "D1", APPOINTMENT_QTY = 4m },
                    new { RECEIPT_ID = receiptId, APPOINTMENT_ID = receiptId + "-2", DOCK_ID = "D2", APPOINTMENT_QTY = 3m }
                }
            }));

            // D1 and D2 are docks the AMS holds (host settings Suite:Docks).
            var result = await Post(host.Client, "BaseInfoService/ExecAppoinment", new
            {
                editdata = new[]
                {
                    new { APPOINTMENT_ID = receiptId + "-1", RECEIPT_ID = receiptId, APPOINTMENT_STATUS = "20", APPOINTMENT_STATUS_CODE = "10", ACTUAL_DOCK_ID = "D1" },
                    new { APPOINTMENT_ID = receiptId + "-2", RECEIPT_ID = receiptId, APPOINTMENT_STATUS = "30", APPOINTMENT_STATUS_CODE = "20", ACTUAL_DOCK_ID = "D2" }
                }
            });
            // ExecAppoinment, spelled as it stands, answers EXEC_RESULT.
            Assert.True((string)result["EXEC_RESULT"] == "Y", (string)result["ERROR_MSG"]);
            // Each appointment takes the status it was sent and the actual dock's name, Dock 1 for
            // D1 and Dock 2 for D2.
            var appointments = Rows("SELECT APPOINTMENT_ID, APPOINTMENT_STATUS, ACTUAL_DOCK_NAME FROM receipt_appointment_detail WHERE RECEIPT_ID = @receiptId ORDER BY LINE_ID", new { receiptId });
            Assert.Equal(new[] { (receiptId + "-1", 20, "Dock 1"), (receiptId + "-2", 30, "Dock 2") },
                appointments.Select(a => ((string)a["APPOINTMENT_ID"], Convert.ToInt32(a["APPOINTMENT_STATUS"]), (string)a["ACTUAL_DOCK_NAME"])));
        }

        /// <summary>
        /// Receives on pallets and then undoes all receiving. The cancel history query must answer
        /// each line's SKU with its full quantity, on the dock.
        /// </summary>
        [Fact]
        public async Task I4_the_reversed_receiving_of_two_lines_is_answered_with_its_lines_skus_and_quantities()
        {
            var goods = NewGoodsOfTwo();
            var receiptId = await ReceiveOnPallets(host.Client, goods);
            // Every result of the cancel must be OK before the history is read.
            Assert.All((JArray)await Post(host.Client, "ReceiptReceivingAppService/AutoCancelReceivingAsPossible", new { receiptId }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));

            // Up to 100 history rows of the receipt are asked for on page 1.
            var cancelled = (JArray)await Post(host.Client, "BaseInfoService/GetReceiptDetailCancelHistoryByQuery", new
            {
                queryparameters = new { QueryModel = new { Items = new[] { new { Field = "RECEIPT_ID", Method = "Equal", Value = receiptId } } }, PageInfo = new { CurrentPage = 1, PageSize = 100 } }
            });

            Assert.Equal(new[] { (1m, goods.Sku, 4m), (2m, goods.Sku2, 3m) }, cancelled.GroupBy(c => ((decimal)c["RECEIPT_LINE_ID"], (string)c["SKU_ID"]))
                .Select(g => (g.Key.Item1, g.Key.Item2, g.Sum(c => (decimal)c["RECEIVED_QTY"]))).OrderBy(l => l.Item1));
            // Every cancelled row belongs to the receipt and was on the dock.
            Assert.All(cancelled, c => Assert.Equal((receiptId, goods.Dock), ((string)c["RECEIPT_ID"], (string)c["LOC"])));
        }
    

        /// <summary>
        /// Creates a receipt with extra header and line columns, then checks that they are stored
        /// and that the receipt search answers the line count, the total and the waybill.
        /// </summary>
        [Fact]
        public async Task I1_a_new_receipt_keeps_the_header_and_line_columns_it_is_given()
        {
            var goods = NewGoodsOfTwo();
            var created = Assert.Single((JArray)await Post(host.Client, "ReceiptAppService/CreateReceiptAsPossible", new
            {
                editDTOs = new[]
                {
                    new
                    {
                        // REFERENCE2 and RMA go to receipt, while WAYBILL_NO is read back from
                        // receipt_transport.
                        OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual", REFERENCE2 = "REF2", RMA = "RMA1", WAYBILL_NO = "WB1",
                        ReceiptDetailList = new[]
                        {
                            new { SKU_ID = goods.Sku, EXPECTED_QTY = 4m, UOM_ID = "EA", ALT_SKU_ID = "ALT1", SEED_NO = "S1", RD_UDF11 = "U1" },
                            new { SKU_ID = goods.Sku2, EXPECTED_QTY = 3m, UOM_ID = "EA", ALT_SKU_ID = "ALT2", SEED_NO = "S2", RD_UDF11 = "U2" }
                        }
                    }
                }
            }));
            Assert.True((string)created["IS_OK"] == "Y", (string)created["ERROR_MSG"]);
            var receiptId = (string)created["DATA_ID"];

            // LEFT JOIN keeps the header row even if receipt_transport has no row, so a waybill
            // that was not stored shows as null and fails the assert instead of the row vanishing.
            var header = Assert.Single(Rows("SELECT r.REFERENCE2, r.RMA, t.WAYBILL_NO FROM receipt r LEFT JOIN receipt_transport t ON t.RECEIPT_ID = r.RECEIPT_ID WHERE r.RECEIPT_ID = @receiptId", new { receiptId }));
            Assert.Equal(("REF2", "RMA1", "WB1"), ((string)header["REFERENCE2"], (string)header["RMA"], (string)header["WAYBILL_NO"]));
            // ALT_SKU_ID and SEED_NO are read from receipt_detail, and RD_UDF11 from
            // receipt_detail_udf joined by receipt and line.
            var lines = Rows("SELECT d.ALT_SKU_ID, d.SEED_NO, u.RD_UDF11 FROM receipt_detail d LEFT JOIN receipt_detail_udf u ON u.RECEIPT_ID = d.RECEIPT_ID AND u.LINE_ID = d.LINE_ID WHERE d.RECEIPT_ID = @receiptId ORDER BY d.LINE_ID", new { receiptId });
            Assert.Equal(new[] { ("ALT1", "S1", "U1"), ("ALT2", "S2", "U2") }, lines.Select(l => ((string)l["ALT_SKU_ID"], (string)l["SEED_NO"], (string)l["RD_UDF11"])));

            // seachParameters is the parameter name as it stands.
            var found = Assert.Single((JArray)await Post(host.Client, "ReceiptService/SearchReceiptAll", new
            {
                seachParameters = new { QueryModel = new { Items = new[] { new { Field = "RECEIPT_ID", Method = "Equal", Value = receiptId } } }, PageInfo = new { CurrentPage = 1, PageSize = 10 } }
            }));
            // The search row must show SKU_COUNT 2, a total of 4 + 3 = 7 and the waybill, WB1.
            Assert.Equal((2m, 7m, "WB1"), ((decimal)found["SKU_COUNT"], (decimal)found["TOTAL_EXPECTED_QTY"], (string)found["WAYBILL_NO"]));
        }

        /// <summary>
        /// Gives the putaway strategy SQL two parameter placeholders and a parameter row for each.
        /// Four tasks, one per pallet, must still be suggested to the rule's location.
        /// </summary>
        [Fact]
        public async Task I7_a_putaway_rule_whose_strategy_takes_two_parameters_fills_each_and_its_tasks_go_to_the_rules_location()
        {
            var goods = NewGoodsOfTwo();
            PutawayRule(goods);
            var rule = "PU" + goods.Sku;
            // The strategy id is PU plus Sku. The SQL text carries @PARAMETER1, @PARAMETER2 and
            // @RULE as placeholders in its text, and the rows inserted next fill the two
            // parameters.
            Exec("UPDATE putaway_strategy SET STRATEGY_SQL = 'SELECT LOCATION.LOC FROM LOCATION WHERE 1 = 1 @PARAMETER1 @PARAMETER2 @RULE' WHERE PUTAWAY_STRATEGY_ID = @rule", new { rule });
            // Each parameter keeps out a location named like the owner; the rule's own location (TO_LOC) passes both once both are filled.
            foreach (var (line, parameter) in new[] { (1, "@PARAMETER1"), (2, "@PARAMETER2") })
                Exec("INSERT INTO putaway_rule_paras_detail (PUTAWAY_RULE_ID, LINE_ID, PTD_LINE_ID, PARAMETER, TABLE_FIELD, OPERATOR, VALUE_TABLE, VALUE_FIELD, PUTAWAY_STRATEGY_ID, WH_ID) VALUES (@rule, @line, 1, @parameter, 'LOCATION.LOC', 'NOTIN', 'SKU', 'OWNER_ID', @rule, @wh)",
                    new { rule, line, parameter, wh = Warehouse });
            // Receiving runs after the parameter rows exist, so the putaway below sees the edited
            // strategy.
            var receiptId = await ReceiveOnPallets(host.Client, goods);

            var created = (JArray)await Post(host.Client, "ReceiptPutawayAppService/AutoPutawayAsPossible", new { receiptId });

            // One result for the receipt must be OK.
            Assert.True((string)Assert.Single(created)["IS_OK"] == "Y", (string)created[0]["ERROR_MSG"]);
            var tasks = Rows("SELECT SUGGEST_LOC FROM putaway_task_detail WHERE RECEIPT_ID = @receiptId", new { receiptId });
            // Four tasks means one per pallet: 2 + 2 of Sku and 2 + 1 of Sku2.
            Assert.Equal(4, tasks.Count());
            // Every task is suggested to goods.Loc, the location both filled parameters must let
            // through.
            Assert.All(tasks, t => Assert.Equal(goods.Loc, (string)t["SUGGEST_LOC"]));
        }

        /// <summary>
        /// ReceiptAppointmentDetailService.Create, the dock appointments of a receipt, stores each of its two lines with who
        /// made it and when (the audit fields are filled on the rows inserted, not on the input).
        /// </summary>
        [Fact]
        public async Task I2_two_dock_appointments_created_for_a_receipt_are_stored_with_their_creator_and_date()
        {
            // Creates two dock appointments for a receipt through ReceiptAppointmentDetailService.
            // Each stored row must carry CREATED_BY admin and a created date.
            var goods = NewGoodsOfTwo();
            var receiptId = await CreateReceipt(host.Client, goods);

            // The request sets no audit fields, so the ones checked below come from the service.
            await Post(host.Client, "ReceiptAppointmentDetailService/Create", new
            {
                datas = new[] { new { RECEIPT_ID = receiptId, DOCK_ID = "D1", APPOINTMENT_QTY = 4m }, new { RECEIPT_ID = receiptId, DOCK_ID = "D2", APPOINTMENT_QTY = 3m } }
            });

            var booked = Rows("SELECT DOCK_ID, CREATED_BY, CREATED_DATE FROM receipt_appointment_detail WHERE RECEIPT_ID = @receiptId ORDER BY LINE_ID", new { receiptId });
            // CREATED_DATE is checked only for being present, not for its value.
            Assert.Equal(new[] { ("D1", "admin", true), ("D2", "admin", true) }, booked.Select(b => ((string)b["DOCK_ID"], (string)b["CREATED_BY"], b["CREATED_DATE"] != null)));
        }

        /// <summary>
        /// Saves QC results for one pallet of 2 of each SKU: 2 good on the first with damage left
        /// empty, 1 good and 1 damaged on the second. The history rows and line totals must match
        /// each.
        /// </summary>
        [Fact]
        public async Task I6_qc_results_saved_on_two_pallets_one_with_its_damage_left_blank_are_each_stored_on_their_line()
        {
            var goods = NewGoodsOfTwo();
            NumberRule("QC", "QC");
            var rule = "QR" + goods.Sku;
            Exec("INSERT INTO qc_rule (QC_RULE_ID, IS_ACTIVE, WH_ID) VALUES (@rule, 'Y', @wh)", new { rule, wh = Warehouse });
            Exec("INSERT INTO qc_rule_detail (QC_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE, IS_QC, RECEIPT_TYPE_SC, MIN_SKU_QTY, MAX_SKU_QTY, QC_PERCENTAGE, WH_ID) VALUES (@rule, 1, 1, 'Y', 'Y', 'PO', 0, 999999, 100, @wh)", new { rule, wh = Warehouse });
            Exec("UPDATE sku_rule SET IS_QC = 'Y', QC_RULE_ID = @rule WHERE OWNER_ID = @o", new { rule, o = goods.Owner });
            var receiptId = await ReceiveOnPallets(host.Client, goods);
            await Post(host.Client, "ReceiptQcAppService/CreateRecivedQcDetails", new { receiptId });
            var qcId = (string)Scalar("SELECT QC_ID FROM qc WHERE RECEIPT_ID = @receiptId", new { receiptId });
            // Pallet takes the first QC line of a SKU whose QC_QTY is 2. Each SKU has one, so
            // first is a pallet of Sku and second a pallet of Sku2.
            decimal Pallet(string sku) => Dec(Rows("SELECT LINE_ID FROM qc_detail WHERE QC_ID = @qcId AND SKU_ID = @sku AND QC_QTY = 2 ORDER BY LINE_ID", new { qcId, sku })[0]["LINE_ID"]);
            var (first, second) = (Pallet(goods.Sku), Pallet(goods.Sku2));

            // 2 good with the damage field left empty, and 1 good and 1 damaged.
            await Post(host.Client, "InboundInfoService/QcDetailHistorySave", new { id = qcId, lineid = first.ToString(), goodqty = "2", damageqty = "", IS_SKIP_QC = "", damagereason = "", remark = "" });
            // The second pallet's 2 is split into 1 good and 1 damaged with reason D1. The first
            // call's empty damageqty must count as no damage.
            await Post(host.Client, "InboundInfoService/QcDetailHistorySave", new { id = qcId, lineid = second.ToString(), goodqty = "1", damageqty = "1", IS_SKIP_QC = "", damagereason = "D1", remark = "" });

            var results = Rows("SELECT QC_LINE_ID, QC_RESULT_SC, QC_QTY FROM qc_detail_history WHERE QC_ID = @qcId ORDER BY QC_LINE_ID, QC_RESULT_SC", new { qcId });
            // The expected rows are sorted as the query orders them, by line and then by result
            // code, so for the second pallet DAMAGE comes before OK.
            Assert.Equal(new[] { (first, "OK", 2m), (second, "DAMAGE", 1m), (second, "OK", 1m) }.OrderBy(r => r.Item1).ThenBy(r => r.Item2), results.Select(r => (Dec(r["QC_LINE_ID"]), (string)r["QC_RESULT_SC"], Dec(r["QC_QTY"]))));
            var lines = Rows("SELECT LINE_ID, GOOD_QTY, DAMAGE_QTY, QCD_QTY FROM qc_detail WHERE QC_ID = @qcId AND LINE_ID IN (@first, @second) ORDER BY LINE_ID", new { qcId, first, second });
            // QCD_QTY is 2 on both lines, equal to good plus damaged: 2 + 0 and 1 + 1.
            Assert.Equal(new[] { (first, 2m, 0m, 2m), (second, 1m, 1m, 2m) }.OrderBy(l => l.Item1), lines.Select(l => (Dec(l["LINE_ID"]), Dec(l["GOOD_QTY"]), Dec(l["DAMAGE_QTY"]), Dec(l["QCD_QTY"]))));
        }

        /// <summary>
        /// Adds a QC step to the owner's PO flow, receives on pallets and makes the QC order. One
        /// batch confirm by QC id must pass every line as all good and complete the order.
        /// </summary>
        [Fact]
        public async Task I6_a_qc_order_confirmed_in_one_batch_by_its_qc_number_passes_each_line_and_completes_the_order()
        {
            var goods = NewGoodsOfTwo();
            NumberRule("QC", "QC");
            var rule = "QR" + goods.Sku;
            Exec("INSERT INTO qc_rule (QC_RULE_ID, IS_ACTIVE, WH_ID) VALUES (@rule, 'Y', @wh)", new { rule, wh = Warehouse });
            Exec("INSERT INTO qc_rule_detail (QC_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE, IS_QC, RECEIPT_TYPE_SC, MIN_SKU_QTY, MAX_SKU_QTY, QC_PERCENTAGE, WH_ID) VALUES (@rule, 1, 1, 'Y', 'Y', 'PO', 0, 999999, 100, @wh)", new { rule, wh = Warehouse });
            Exec("UPDATE sku_rule SET IS_QC = 'Y', QC_RULE_ID = @rule WHERE OWNER_ID = @o", new { rule, o = goods.Owner });
            // The owner's PO flow has a QC step (250) after receiving, which the batch confirm checks.
            Exec("INSERT INTO owner_rp_setting_list (GUID, ORPS_GUID, EXECUTE_STEP_SC, SEQ_NO, WH_ID) SELECT CONCAT(ORPS_GUID, '-250'), ORPS_GUID, 250, 45, WH_ID FROM owner_rp_setting WHERE OWNER_ID = @o", new { o = goods.Owner });
            var receiptId = await ReceiveOnPallets(host.Client, goods);
            await Post(host.Client, "ReceiptQcAppService/CreateRecivedQcDetails", new { receiptId });
            var qcId = (string)Scalar("SELECT QC_ID FROM qc WHERE RECEIPT_ID = @receiptId", new { receiptId });

            // The answer is a JSON string, parsed here before EXEC_RESULT and STATUS are read.
            var answer = JObject.Parse((string)await Post(host.Client, "BaseInfoService/BatchQcConfirmAll", new { qcid = qcId, qcresult = "Y" }));

            Assert.Equal(("Y", "Y"), ((string)answer["EXEC_RESULT"], (string)answer["STATUS"]));
            // Four lines, one per pallet.
            var lines = Rows("SELECT QC_QTY, GOOD_QTY, DAMAGE_QTY, QC_STATUS_SC FROM qc_detail WHERE QC_ID = @qcId", new { qcId });
            Assert.Equal(4, lines.Count);
            // Every line has GOOD_QTY equal to its QC_QTY, no damage, and status 30.
            Assert.All(lines, l => Assert.Equal((Dec(l["QC_QTY"]), 0m, 30), (Dec(l["GOOD_QTY"]), Dec(l["DAMAGE_QTY"]), Convert.ToInt32(l["QC_STATUS_SC"]))));
            Assert.Equal(30, Convert.ToInt32(Scalar("SELECT QC_STATUS_SC FROM qc WHERE QC_ID = @qcId", new { qcId })));
        }

        [Fact]
        public async Task I2_two_more_appointments_saved_to_a_receipt_that_has_two_get_lines_of_their_own()
        {
            var goods = NewGoodsOfTwo();
            var receiptId = await CreateReceipt(host.Client, goods);
            // Each save's answer is its refused rows, and it must be empty both times.
            foreach (var (first, second) in new[] { (1, 2), (3, 4) })
                Assert.Empty((JArray)await Post(host.Client, "SCM.WMS7.Service.InboundInfoService/SaveAppointmentDetail", new
                {
                    objectList = new[]
                    {
                        new { RECEIPT_ID = receiptId, APPOINTMENT_ID = receiptId + "-" + first, DOCK_ID = "D1", APPOINTMENT_QTY = 4m },
                        new { RECEIPT_ID = receiptId, APPOINTMENT_ID = receiptId + "-" + second, DOCK_ID = "D2", APPOINTMENT_QTY = 3m }
                    }
                }));

            var booked = Rows("SELECT LINE_ID, APPOINTMENT_ID FROM receipt_appointment_detail WHERE RECEIPT_ID = @receiptId ORDER BY LINE_ID", new { receiptId });
            // LINE_ID runs 1 to 4 in save order, each line holding its own APPOINTMENT_ID.
            Assert.Equal(new[] { (1m, receiptId + "-1"), (2m, receiptId + "-2"), (3m, receiptId + "-3"), (4m, receiptId + "-4") },
                booked.Select(b => (Dec(b["LINE_ID"]), (string)b["APPOINTMENT_ID"])));
        }

        /// <summary>
        /// One auto palletizing call gets an unknown id and an arrived receipt. It must refuse the
        /// unknown one and palletize the receipt's two lines.
        /// </summary>
        [Fact]
        public async Task I3_auto_palletizing_an_unknown_id_and_an_arrived_receipt_refuses_the_one_and_palletizes_the_other()
        {
            var goods = NewGoodsOfTwo();
            var receiptId = await Arrived(host.Client, goods);

            // ids is a single comma-separated string. Results come back in the order of the ids:
            // the unknown id, X plus the receipt id, first with N and no DATA_ID, then the receipt
            // with Y.
            var results = (JArray)await Post(host.Client, "InboundInfoService/AutoPalletized", new { ids = "X" + receiptId + "," + receiptId });

            Assert.Equal(new[] { ("N", (string)null), ("Y", receiptId) }, results.Select(r => ((string)r["IS_OK"], (string)r["DATA_ID"])));
            // The header and both lines reach 30.
            Assert.Equal(30, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId })));
            Assert.Equal(new[] { 30, 30 }, Rows("SELECT RECEIPT_STATUS_SC FROM receipt_detail WHERE RECEIPT_ID = @receiptId ORDER BY LINE_ID", new { receiptId }).Select(l => Convert.ToInt32(l["RECEIPT_STATUS_SC"])));
        }


        /// <summary>
        /// Blind receiving of an arrived receipt that was not palletized. It must receive each line
        /// in full, record 7 in receiving history and bring the header to 40.
        /// </summary>
        [Fact]
        public async Task I4_blind_receiving_an_arrived_receipt_of_two_lines_receives_each_line_in_full()
        {
            var goods = NewGoodsOfTwo(palletized: false);
            var receiptId = await Arrived(host.Client, goods);

            // ReceivingByBlind answers an empty string when it succeeds.
            Assert.Equal("", (string)await Post(host.Client, "InboundInfoService/ReceivingByBlind", new { asnid = receiptId }));

            Assert.Equal(new[] { (4m, 40), (3m, 40) }, Lines(receiptId, "RECEIVED_QTY"));
            // The history rows add up to 4 + 3 = 7, whatever way they are split.
            Assert.Equal(7m, Dec(Scalar("SELECT SUM(RECEIVED_QTY) FROM receipt_detail_history WHERE RECEIPT_ID = @receiptId", new { receiptId })));
            Assert.Equal(40, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId })));
        }

        /// <summary>
        /// MIVETROService.SkuPutawayRuleDetail (PutawayService.CalculationAdviseLoc), the move-putaway suggestion, under a
        /// rule line that keeps goods of one SKU class and one SKU group together: the rule's location, which holds put-away
        /// stock of the first SKU, is suggested for the second SKU of the same class and group.
        /// </summary>
        [Fact]
        public async Task I7_a_move_putaway_suggestion_under_the_same_class_and_group_rule_gives_the_location_holding_that_class_and_group()
        {
            // Sets up a move putaway rule with the same-class and same-group flags, puts Sku away
            // at the rule's location and asks for a suggestion for Sku2. The suggestion must be
            // that location.
            var goods = NewGoodsOfTwo();
            PutawayRule(goods);
            var rule = "MV" + goods.Sku;
            // Every SKU of the owner gets class C1, and every one of its rules gets group G1 and
            // the move putaway rule id, so Sku and Sku2 share class and group.
            Exec("UPDATE sku SET SKU_CLASS_ID = 'C1' WHERE OWNER_ID = @o; UPDATE sku_rule SET SKU_GROUP1 = 'G1', MOVE_PUTAWAY_RULE_ID = @rule WHERE OWNER_ID = @o", new { o = goods.Owner, rule });
            // Sku's 2 must be put away before the suggestion is asked, so the location already
            // holds a SKU of the same class and group.
            await PutAwayStock(host.Client, goods, (goods.Sku, 2m));
            // The rule header is saved through the service first, then its single line with
            // strategy PU plus Sku, TO_LOC goods.Loc and the flags named as they stand. Every
            // result of the line save must be OK.
            await Post(host.Client, "PutawayRuleService/SavePutawayRule", new { PutawayRuleDto = new { PUTAWAY_RULE_ID = rule, IS_ACTIVE = "Y", WH_ID = Warehouse } });
            Assert.All((JArray)await Post(host.Client, "PutawayRuleService/SavePutawayRuleDetail", new
            {
                putawayRuleDetailEditDTO = new { PUTAWAY_RULE_ID = rule, LINE_ID = 1, SEQ_NO = 1, IS_ACTIVE = "Y", PUTAWAY_STRATEGY_ID = "PU" + goods.Sku, TO_LOC = goods.Loc, LOC_GROUP_MODE = "NoneLocGroup", IS_SAME_SKUCALSS = "Y", IS_SAME_SKUGOUP = "Y", WH_ID = Warehouse }
            }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            // The receipt is made only to give the suggestion request a receipt id.
            var receiptId = await CreateReceipt(host.Client, goods);

            // locs lists the dock and goods.Loc as candidates for Sku2's 3. The answer is the
            // chosen location as a plain string.
            var suggested = await Post(host.Client, "MIVETROService/SkuPutawayRuleDetail", new
            {
                datas = new[] { new { RECEIPT_ID = receiptId, OWNER_ID = goods.Owner, SKU_ID = goods.Sku2, QTY = 3m } },
                locs = new[] { goods.Dock, goods.Loc }
            });

            Assert.Equal(goods.Loc, (string)suggested);
        }

        [Fact]
        public async Task I6_putaway_made_from_qc_line_twelve_of_a_qc_order_takes_that_line_alone()
        {
            var goods = NewGoodsOfTwo();
            NumberRule("QC", "QC");
            var rule = "QR" + goods.Sku;
            Exec("INSERT INTO qc_rule (QC_RULE_ID, IS_ACTIVE, WH_ID) VALUES (@rule, 'Y', @wh)", new { rule, wh = Warehouse });
            Exec("INSERT INTO qc_rule_detail (QC_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE, IS_QC, RECEIPT_TYPE_SC, MIN_SKU_QTY, MAX_SKU_QTY, QC_PERCENTAGE, WH_ID) VALUES (@rule, 1, 1, 'Y', 'Y', 'PO', 0, 999999, 100, @wh)", new { rule, wh = Warehouse });
            Exec("UPDATE sku_rule SET IS_QC = 'Y', QC_RULE_ID = @rule WHERE OWNER_ID = @o", new { rule, o = goods.Owner });
            // Twelve pallets of two, eleven of the first SKU and one of the second, give twelve QC lines.
            var receiptId = await ReceiveOnPallets(host.Client, goods, await Arrived(host.Client, goods, (goods.Sku, 22m), (goods.Sku2, 2m)));
            // The QC order is made after receiving and read back by receipt.
            await Post(host.Client, "ReceiptQcAppService/CreateRecivedQcDetails", new { receiptId });
            var qcId = (string)Scalar("SELECT QC_ID FROM qc WHERE RECEIPT_ID = @receiptId", new { receiptId });
            var lineIds = Rows("SELECT LINE_ID FROM qc_detail WHERE QC_ID = @qcId ORDER BY LINE_ID", new { qcId }).Select(d => Dec(d["LINE_ID"])).ToList();
            Assert.Equal(12, lineIds.Count);
            // All twelve lines are confirmed good before putaway is made from one of them.
            await Post(host.Client, "QcAppService/DetailOnekeyConfirm", new { orderIdInfo = new { OrderId = qcId, LineIds = lineIds }, isGood = true, qcResultSc = "OK" });

            // CreatePutawayByQc takes the QC order and the line as strings and answers an empty
            // string when it succeeds.
            Assert.Equal("", (string)await Post(host.Client, "InboundInfoService/CreatePutawayByQc", new { id = qcId, lineid = lineIds[11].ToString() }));

            Assert.Equal(new[] { 12m }, Rows("SELECT QC_LINE_ID FROM qc_detail_history WHERE QC_ID = @qcId AND IS_GENERATE_PT = 'Y'", new { qcId }).Select(r => Dec(r["QC_LINE_ID"])));
            // Exactly one putaway_detail row traces back through FROM_GUID to a history row of
            // this QC order.
            var made = Assert.Single(Rows("SELECT p.SKU_ID, p.RECEIVED_QTY FROM putaway_detail p JOIN qc_detail_history h ON h.GUID = p.FROM_GUID WHERE h.QC_ID = @qcId", new { qcId }));
            Assert.Equal((Scalar("SELECT SKU_ID FROM qc_detail WHERE QC_ID = @qcId AND LINE_ID = 12", new { qcId }), 2m), (made["SKU_ID"], Dec(made["RECEIVED_QTY"])));
        }
    }
}
