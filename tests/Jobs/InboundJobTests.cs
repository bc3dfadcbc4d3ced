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
    /// The inbound jobs (JOBS.md part 2) over HTTP, on receipts of a run-unique owner and SKU; each test
    /// reads the job's effect back from the warehouse database.
    /// </summary>
    [Collection("host")]
    public class InboundJobTests
    {
        private readonly HostFixture host;

        public InboundJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task I1_a_receipt_is_closed_with_its_lines_and_a_closed_one_is_refused()
        {
            var receiptId = NewReceipt(NewGoods());

            await Post(host.Client, "ReceiptService/Close", new { receiptId });

            Assert.Equal(150, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId })));
            Assert.NotNull(Scalar("SELECT CLOSED_DATE FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId }));
            Assert.Equal(150, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt_detail WHERE RECEIPT_ID = @receiptId", new { receiptId })));
            var again = await TryPost(host.Client, "ReceiptService/Close", new { receiptId });
            Assert.False(again.ok);
            Assert.Contains("Inbound_000198", again.text);
        }

        [Fact]
        public async Task I2_a_location_is_booked_for_a_receipt_and_held()
        {
            var goods = NewGoods();
            var receiptId = NewReceipt(goods);

            await Post(host.Client, "ReceiptAppService/LocAppointment", new
            {
                receiptId,
                locAppointments = new[] { new { RECEIPT_ID = receiptId, LOC = goods.Loc, APPOINTMENT_MODE = "Location", APPOINTMENT_QTY = 1 } }
            });

            var booked = Rows("SELECT LOC, APPOINTMENT_MODE FROM receipt_loc_appointment WHERE RECEIPT_ID = @receiptId", new { receiptId });
            Assert.Equal(goods.Loc, (string)Assert.Single(booked)["LOC"]);
            Assert.Equal("Appointment", Scalar("SELECT STATUS FROM location WHERE LOC = @loc", new { loc = goods.Loc }));
        }

        [Fact]
        public async Task I3_arrival_sets_the_arrived_quantities_and_moves_the_receipt_to_arrived()
        {
            var receiptId = NewReceipt(NewGoods(), expected: 5);

            await Post(host.Client, "ArrivalService/BatchExecute", new { datas = new[] { new { RECEIPT_ID = receiptId } } });

            var receipt = Assert.Single(Rows("SELECT RECEIPT_STATUS_SC, TOTAL_ARRIVED_QTY, ACTUAL_ARRIVAL_DATE FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId }));
            Assert.Equal(20, Convert.ToInt32(receipt["RECEIPT_STATUS_SC"]));
            Assert.Equal(5m, Dec(receipt["TOTAL_ARRIVED_QTY"]));
            Assert.NotNull(receipt["ACTUAL_ARRIVAL_DATE"]);
            Assert.Equal(5m, Dec(Scalar("SELECT ARRIVED_QTY FROM receipt_detail WHERE RECEIPT_ID = @receiptId", new { receiptId })));
        }

        [Fact]
        public async Task I4_an_arrived_receipt_is_received_onto_the_receiving_location_and_the_receiving_is_reversed()
        {
            ReceivingRules();
            var goods = NewGoods();
            var receiptId = NewReceipt(goods, status: 20, expected: 5, palletized: false);

            var received = (JArray)await Post(host.Client, "ReceiptReceivingAppService/AutoReceivingAsPossible", new { receiptId });

            Assert.All(received, r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            Assert.Equal(40, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId })));
            Assert.Equal(5m, Dec(Scalar("SELECT RECEIVED_QTY FROM receipt_detail WHERE RECEIPT_ID = @receiptId", new { receiptId })));
            Assert.Equal(5m, OnLoc(goods.Sku, goods.Dock));
            // Nothing is left to receive: a second run refuses and receives nothing more.
            var again = Assert.Single((JArray)await Post(host.Client, "ReceiptReceivingAppService/AutoReceivingAsPossible", new { receiptId }));
            Assert.Equal("ReceiptAppService_Check5", (string)again["ERROR_MSG"]);
            Assert.Equal(5m, OnLoc(goods.Sku, goods.Dock));

            var reversed = (JArray)await Post(host.Client, "ReceiptReceivingAppService/AutoCancelReceivingAsPossible", new { receiptId });

            Assert.All(reversed, r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            Assert.Equal(0m, OnLoc(goods.Sku, goods.Dock));
            Assert.Equal(0m, Dec(Scalar("SELECT RECEIVED_QTY FROM receipt_detail WHERE RECEIPT_ID = @receiptId", new { receiptId })));
            Assert.Equal(20, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receiptId", new { receiptId })));
        }

        [Fact]
        public async Task I5_an_arrived_receipt_is_palletized_by_its_owners_rule_one_lpn_per_full_pallet()
        {
            NumberRule("RECEIPT_DETAIL_LPN", "RL");
            NumberRule("LPN_ID", "LP");
            var receiptId = NewReceipt(NewGoods(), status: 20, expected: 5);

            var results = (JArray)await Post(host.Client, "ReceiptPalletizedAppService/AutoPalletizedAsPossible", new { receiptId });

            Assert.DoesNotContain(results, r => (string)r["IS_OK"] == "N");
            var pallets = Rows("SELECT LPN_ID, PALLETIZED_QTY FROM receipt_detail_lpn WHERE RECEIPT_ID = @receiptId ORDER BY PALLETIZED_QTY DESC", new { receiptId });
            Assert.Equal(new[] { 2m, 2m, 1m }, pallets.Select(p => Dec(p["PALLETIZED_QTY"])));
            Assert.Equal(3, pallets.Select(p => p["LPN_ID"]).Distinct().Count());
            Assert.Equal(5m, Dec(Scalar("SELECT PALLETIZED_QTY FROM receipt_detail WHERE RECEIPT_ID = @receiptId", new { receiptId })));
        }

        [Fact]
        public async Task I7_a_received_pallet_gets_a_putaway_task_to_its_rules_location_and_confirming_it_puts_the_stock_there()
        {
            ReceivingRules();
            var goods = NewGoods();
            PutawayRule(goods);
            var receiptId = NewReceipt(goods, status: 20, expected: 2);
            await Post(host.Client, "ReceiptPalletizedAppService/AutoPalletizedAsPossible", new { receiptId });
            await Post(host.Client, "ReceiptReceivingAppService/AutoReceivingAsPossible", new { receiptId });
            Assert.Equal(2m, OnLoc(goods.Sku, goods.Dock));

            var created = (JArray)await Post(host.Client, "ReceiptPutawayAppService/AutoPutawayAsPossible", new { receiptId });

            Assert.True((string)Assert.Single(created)["IS_OK"] == "Y", (string)created[0]["ERROR_MSG"]);
            var task = Assert.Single(Rows("SELECT GUID, SUGGEST_LOC, PT_STATUS_SC, PUTAWAY_QTY FROM putaway_task_detail WHERE RECEIPT_ID = @receiptId", new { receiptId }));
            Assert.Equal(goods.Loc, task["SUGGEST_LOC"]);
            Assert.Equal(20, Convert.ToInt32(task["PT_STATUS_SC"]));
            Assert.Equal(2m, Dec(task["PUTAWAY_QTY"]));

            var confirmed = (JArray)await Post(host.Client, "ReceiptPutawayAppService/AutoConfirmAsPossible", new { receiptId });

            Assert.True((string)Assert.Single(confirmed)["IS_OK"] == "Y", (string)confirmed[0]["ERROR_MSG"]);
            Assert.Equal(30, Convert.ToInt32(Scalar("SELECT PT_STATUS_SC FROM putaway_task_detail WHERE GUID = @guid", new { guid = task["GUID"] })));
            Assert.Equal(0m, OnLoc(goods.Sku, goods.Dock));
            var stored = Assert.Single(Rows("SELECT INV_QTY, PUTAWAY_QTY FROM inv_lot_loc_lpn_case WHERE SKU_ID = @sku AND LOC = @loc", new { sku = goods.Sku, loc = goods.Loc }));
            Assert.Equal(2m, Dec(stored["INV_QTY"]));
            Assert.Equal(0m, Dec(stored["PUTAWAY_QTY"]));
        }

        [Fact]
        public async Task I8_posting_putaway_results_marks_only_the_chosen_tasks_for_sending()
        {
            var receiptId = NewReceipt(NewGoods(), status: 40);
            var posted = Key("PT");
            var other = Key("PT");
            foreach (var (guid, line) in new[] { (posted, 1), (other, 2) })
                Exec("INSERT INTO putaway_task_detail (GUID, RECEIPT_ID, LINE_ID, PT_LINE_ID, PT_STATUS_SC, PUTAWAY_RULE_LINE_ID, STATUS_SC, BUOM_QTY, IS_EDI_SYNC_FLG) VALUES (@guid, @receiptId, @line, @line, 30, 0, 30, 5, 'N')",
                    new { guid, receiptId, line });

            await Post(host.Client, "SCM.WMS7.Service.InboundInfoService/PutawayPosting", new { receiptid = receiptId, lineids = posted });

            Assert.Equal("T", Scalar("SELECT IS_EDI_SYNC_FLG FROM putaway_task_detail WHERE GUID = @posted", new { posted }));
            Assert.Equal("N", Scalar("SELECT IS_EDI_SYNC_FLG FROM putaway_task_detail WHERE GUID = @other", new { other }));
        }

        [Fact]
        public async Task I9_a_captured_serial_is_corrected_and_resent_but_a_received_one_is_refused()
        {
            var goods = NewGoods();
            var receiptId = NewReceipt(goods);
            var captured = Key("SG");
            var received = Key("SG");
            foreach (var (guid, status) in new[] { (captured, 10), (received, 30) })
                Exec("INSERT INTO receipt_serial_detail_history (SERIAL_GUID, SERIAL_NO, RECEIPT_ID, RECEIPT_LINE_ID, OWNER_ID, SKU_ID, RECEIPT_SERIAL_STATUS, IS_EDI_SYNC_FLG) VALUES (@guid, @guid, @receiptId, 1, @o, @s, @status, 'Y')",
                    new { guid, receiptId, o = goods.Owner, s = goods.Sku, status });

            await Post(host.Client, "ReceiptSerialDetailHistoryService/Edit", new { SERIAL_GUID = captured, SERIAL_NO = captured + "X", RECEIPT_ID = receiptId, OWNER_ID = goods.Owner, SKU_ID = goods.Sku });

            var serial = Assert.Single(Rows("SELECT SERIAL_NO, IS_EDI_SYNC_FLG FROM receipt_serial_detail_history WHERE SERIAL_GUID = @captured", new { captured }));
            Assert.Equal(captured + "X", serial["SERIAL_NO"]);
            Assert.Equal("N", serial["IS_EDI_SYNC_FLG"]);
            var refused = await TryPost(host.Client, "ReceiptSerialDetailHistoryService/Edit", new { SERIAL_GUID = received, SERIAL_NO = received + "X", RECEIPT_ID = receiptId, OWNER_ID = goods.Owner, SKU_ID = goods.Sku });
            Assert.False(refused.ok);
            Assert.Equal(received, Scalar("SELECT SERIAL_NO FROM receipt_serial_detail_history WHERE SERIAL_GUID = @received", new { received }));
        }

        [Fact]
        public async Task I10_received_goods_are_distributed_straight_to_an_open_order_line_as_its_allocation()
        {
            // The received goods (a lot on an LPN at a location) and an open order of the same SKU.
            var data = await OutboundData.Create(host);
            await data.Stock(5);
            var orderId = await data.CreateOrder(3);
            var receiptId = NewReceipt(new Goods { Owner = data.Owner, Sku = data.Sku, Pack = data.Pack }, status: 40, expected: 5, received: 5);
            Exec("INSERT INTO receipt_detail_history (GUID, RECEIPT_ID, LINE_ID, RECEIPT_LINE_ID, OWNER_ID, SKU_ID, LOC, LOT, KEY_LOT, LPN_ID, CASE_ID, RECEIVED_QTY) VALUES (@g, @r, 1, 1, @o, @s, @l, @lot, CONCAT('K', @lot), @lpn, '*', 5)",
                new { g = Key("H"), r = receiptId, o = data.Owner, s = data.Sku, l = data.Loc, lot = data.Lot, lpn = data.Lpn });

            var result = Assert.Single((JArray)await Post(host.Client, "SCM.WMS7.Service.InboundInfoService/DistributeOnly", new
            {
                id = receiptId, lineId = 1,
                details = new[] { new { SHIPPING_ORDER_ID = orderId, LINE_ID = 1, OWNER_ID = data.Owner, SKU_ID = data.Sku, DISTRIBUTE_QTY = 3 } }
            }));

            Assert.True((string)result["IS_OK"] == "Y", (string)result["ERROR_MSG"]);
            var pick = Assert.Single(Rows("SELECT ALLOCATED_QTY, LOC, LPN_ID, PICK_UDF3 FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @orderId", new { orderId }));
            Assert.Equal(3m, Dec(pick["ALLOCATED_QTY"]));
            Assert.Equal((data.Loc, data.Lpn, receiptId), ((string)pick["LOC"], (string)pick["LPN_ID"], (string)pick["PICK_UDF3"]));
            Assert.Equal(3m, data.Order(orderId, "ALLOCATED_QTY", line: true));
            Assert.Equal(20m, data.Order(orderId, "ORDER_STATUS_SC"));
            Assert.Equal(30, Convert.ToInt32(Scalar("SELECT DISTRIBUTE_STATUS_SC FROM receipt_detail WHERE RECEIPT_ID = @receiptId", new { receiptId })));
        }

        [Fact]
        public async Task I11_a_part_received_receipt_is_split_into_the_received_part_and_a_new_receipt_for_the_rest()
        {
            var receiptId = NewReceipt(NewGoods(), status: 35, expected: 5, received: 2);

            await Post(host.Client, "ReceiptService/Split", new { receiptId });

            var lines = Rows("SELECT RECEIPT_ID, EXPECTED_QTY FROM receipt_detail WHERE RECEIPT_ID LIKE CONCAT(@receiptId, '%') ORDER BY RECEIPT_ID", new { receiptId });
            Assert.Equal(2, lines.Count);
            Assert.Equal(receiptId, (string)lines[0]["RECEIPT_ID"]);
            Assert.Equal(2m, Dec(lines[0]["EXPECTED_QTY"]));
            Assert.Equal(3m, Dec(lines[1]["EXPECTED_QTY"]));
        }

        [Fact]
        public async Task I12_a_packing_plan_line_takes_quantity_from_its_tally_order_line_and_over_packing_is_refused()
        {
            var goods = NewGoods();
            var workOrder = Key("TW");
            var plan = Key("PP");
            Exec("INSERT INTO tally_work_order_detail (WORK_ORDER_ID, LINE_ID, OWNER_ID, SKU_ID, ORDER_QTY, CAN_PACKING_QTY, COMPLETE_PACKING_QTY, UOM_ID, WORK_STATUS) VALUES (@workOrder, 1, @o, @s, 10, 10, 0, 'EA', 10)",
                new { workOrder, o = goods.Owner, s = goods.Sku });
            Exec("INSERT INTO tally_work_packing_plan (GUID, WORK_ORDER_ID, CASE_ID, IS_CHILD_CASE_ID, GROSS_WGT, NET_WGT, TARE_WGT, SEQ_NO, WORK_STATUS) VALUES (@plan, @workOrder, @case, 'N', 0, 0, 0, 1, 10)",
                new { plan, workOrder, @case = plan + "-C" });

            var id = (string)await Post(host.Client, "TallyWorkPackingPlanDetailService/Create", new { WORK_ORDER_ID = workOrder, ORDER_LINE_ID = 1, PACKING_PLAN_GUID = plan, PACKING_QTY = 4 });

            var line = Assert.Single(Rows("SELECT CASE_ID, SKU_ID, PACKING_QTY FROM tally_packing_plan_detail WHERE GUID = @id", new { id }));
            Assert.Equal(plan + "-C", line["CASE_ID"]);
            Assert.Equal(goods.Sku, line["SKU_ID"]);
            Assert.Equal(4m, Dec(line["PACKING_QTY"]));
            var order = Assert.Single(Rows("SELECT CAN_PACKING_QTY, COMPLETE_PACKING_QTY FROM tally_work_order_detail WHERE WORK_ORDER_ID = @workOrder", new { workOrder }));
            Assert.Equal(6m, Dec(order["CAN_PACKING_QTY"]));
            Assert.Equal(4m, Dec(order["COMPLETE_PACKING_QTY"]));
            var over = await TryPost(host.Client, "TallyWorkPackingPlanDetailService/Create", new { WORK_ORDER_ID = workOrder, ORDER_LINE_ID = 1, PACKING_PLAN_GUID = plan, PACKING_QTY = 7 });
            Assert.False(over.ok);
            Assert.Contains("包装数有误", over.text);
        }
    }
}
