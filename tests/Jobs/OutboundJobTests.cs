/*
 * Drives the outbound endpoints end to end over HTTP and checks their effects by reading the
 * database directly. Each test builds a fresh owner, pack, two SKUs and SO flow with
 * OutboundData.Create, whose random Run suffix keys every row, so tests can share one host and
 * database without key clashes. Optional flow steps (wave, review, weighing, loading, handover,
 * stock-up, intercept) are added before the orders that need them are created. Stock is placed
 * with Stock or Received, orders pass through allocation, picking, review, loading and shipping
 * calls, and the outcomes are read back: header status through the private Status helper, step
 * progress through OutboundData.Step, and stock quantities through StockLine and StockLine2.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Outbound jobs (JOBS.md O1-O17) over HTTP, on an owner, SKU and order flow of their own (OutboundData).
    /// </summary>
    [Collection("host")]
    public class OutboundJobTests
    {
        /// <summary>
        /// The collection fixture shared by every test in the "host" collection; each test hands it
        /// to OutboundData.Create, which uses its HTTP client for the API calls and its service
        /// provider for the connection string.
        /// </summary>
        private readonly HostFixture host;

        /// <summary>
        /// xUnit injects the collection fixture here, so all tests in the class reuse one running
        /// host instead of starting their own.
        /// </summary>
        public OutboundJobTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Builds the paged query body the search endpoints take: one Equal filter on the given
        /// field, page 1 of 10, sorted ascending on that same field. The callers pass an exact
        /// order id and then expect exactly one hit.
        /// </summary>
        private static object Search(string field, string value)
        {
            return new
            {
                QueryModel = new { Items = new[] { new { Field = field, Method = "Equal", Value = value } } },
                PageInfo = new { CurrentPage = 1, PageSize = 10, SortField = field, SortDirection = "ASC" }
            };
        }

        /// <summary>
        /// An order sent with two lines of the same SKU (2 and 3) must be stored as one line of 5
        /// in status 10, and an order type the owner has no flow for must be refused.
        /// </summary>
        [Fact]
        public async Task O1_a_created_order_is_found_new_with_its_lines_of_one_sku_merged()
        {
            var data = await OutboundData.Create(host);
            // The id is built from Run so it is unique per run; the refused second order below
            // reuses it with an X suffix so it cannot collide with the first.
            var orderId = "SO" + data.Run;
            // CreateOrder answers the id it saved, so comparing it to the sent id checks the save
            // went through under that key.
            Assert.Equal(orderId, (string)await data.Post("ShippingOrderService/CreateOrder", new
            {
                SHIPPING_ORDER_ID = orderId,
                OWNER_ID = data.Owner,
                ORDER_TYPE_SC = OutboundData.OrderType,
                ShippingOrderDetailList = new[] { new { SKU_ID = data.Sku, ORDER_QTY = 2m }, new { SKU_ID = data.Sku, ORDER_QTY = 3m } }
            }));

            // GetShippingOrderByQuery takes the Search body; the Equal filter on the id must match
            // this order alone.
            var found = (JArray)await data.Post("ShippingOrderService/GetShippingOrderByQuery", Search("SHIPPING_ORDER_ID", orderId));
            var order = Assert.Single(found);
            Assert.Equal(data.Owner, (string)order["OWNER_ID"]);
            // ORDER_STATUS_SC is read as an int from the JSON answer; 10 is the first status the
            // flow set up in Create.
            Assert.Equal(10, (int)order["ORDER_STATUS_SC"]);
            // COUNT(*) comes back from MySqlConnector as a long, hence 1L; the two submitted lines
            // of one SKU must have been merged into a single row.
            Assert.Equal(1L, await data.Scalar("SELECT COUNT(*) FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId)));
            // The merged line must hold the sum, 2 + 3 = 5, not either of the submitted
            // quantities.
            Assert.Equal(5m, await data.Scalar("SELECT ORDER_QTY FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId)));

            // An order type the owner has no outbound flow for is refused.
            var (ok, error) = await data.Try("ShippingOrderService/CreateOrder", new { SHIPPING_ORDER_ID = orderId + "X", OWNER_ID = data.Owner, ORDER_TYPE_SC = "XX", ShippingOrderDetailList = new[] { new { SKU_ID = data.Sku, ORDER_QTY = 1m } } });
            // Try does not assert, so the failure returns ok false with the error object; Create
            // only gave the owner a flow for SO, so type XX has none.
            Assert.False(ok);
            Assert.Contains("OutboundInfoService_000012", (string)error["error"]);
        }

        [Fact]
        public async Task O1_a_picked_line_cut_by_the_split_gives_back_its_pick_and_allocation()
        {
            var data = await OutboundData.Create(host);
            // Puts 10 of each SKU on its own lot and LPN at Loc, so both lines can be allocated
            // and picked.
            await data.Stock(10);
            var (orderId, _) = await data.PickedOrder(4, 5);

            // Taking 2 off line 1 (4 picked) cancels the pick that covers them, whole, and its allocation.
            var line = new { SHIPPING_ORDER_ID = orderId, LINE_ID = 1m, ORDER_QTY = 4m, ALLOCATED_QTY = 0m, PICKED_QTY = 4m, SHIPPED_QTY = 0m };
            // The endpoint takes the line as the caller describes it (4 ordered, 4 picked)
            // together with the amount to subtract; its answer's Type flag carries success.
            Assert.True((bool)(await data.Post("BaseInfoService/SplitShippingOrderDetail", new { orderDetail = line, SubtractQty = 2m, userId = "admin" }))["Type"]);
            // Expected: 4 - 2 = 2 ordered, nothing allocated or picked, and the line status back
            // at 10 because its only pick was cancelled whole.
            Assert.Equal((2m, 0m, 0m, 10m), (data.Line(orderId, 1, "ORDER_QTY"), data.Line(orderId, 1, "ALLOCATED_QTY"), data.Line(orderId, 1, "PICKED_QTY"), data.Line(orderId, 1, "ORDER_STATUS_SC")));
            Assert.Equal((5m, 10m, 0m), (data.Line(orderId, 2, "PICKED_QTY"), StockData.Dec(data.StockLine(data.Loc)["INV_QTY"]), StockData.Dec(data.StockLine(data.Loc)["ALLOCATED_QTY"])));
        }

        [Fact]
        public async Task O1_an_allocated_line_cut_by_the_split_gives_back_the_allocation_that_covers_the_cut()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            // AllocatedOrder asserts at least one allocation result is OK; with 10 of each SKU in
            // stock both lines (4 and 5) are covered.
            var orderId = await data.AllocatedOrder(4, 5);

            // Taking 2 off line 1 (4 allocated, nothing picked) cancels its allocation, whole; line 2 keeps its own.
            var line = new { SHIPPING_ORDER_ID = orderId, LINE_ID = 1m, ORDER_QTY = 4m, ALLOCATED_QTY = 4m, PICKED_QTY = 0m, SHIPPED_QTY = 0m };
            // The line is described as 4 ordered and 4 allocated with nothing picked, which
            // selects the allocation-only path of the split.
            Assert.True((bool)(await data.Post("BaseInfoService/SplitShippingOrderDetail", new { orderDetail = line, SubtractQty = 2m, userId = "admin" }))["Type"]);
            // 4 - 2 = 2 ordered, nothing allocated, and the line back to status 10.
            Assert.Equal((2m, 0m, 10m), (data.Line(orderId, 1, "ORDER_QTY"), data.Line(orderId, 1, "ALLOCATED_QTY"), data.Line(orderId, 1, "ORDER_STATUS_SC")));
            Assert.Equal((5m, 5m, 0m), (data.Line(orderId, 2, "ALLOCATED_QTY"), data.Order(orderId, "TOTAL_ALLOCATED_QTY"), StockData.Dec(data.StockLine(data.Loc)["ALLOCATED_QTY"])));
        }

        /// <summary>
        /// RevokerClosed must refuse an order that is not closed, and after CancelToClosed moves
        /// header and line to 150 it must bring both back to 10.
        /// </summary>
        [Fact]
        public async Task O2_a_closed_order_is_reopened_and_only_a_closed_order_can_be()
        {
            var data = await OutboundData.Create(host);
            // A new order of one line; no stock is needed since it is never allocated.
            var orderId = await data.CreateOrder(2);

            // Reopening an order still in status 10 fails with Outbound_000402.
            var (ok, error) = await data.Try("ShippingService/RevokerClosed", new { shippingOrderId = orderId });
            Assert.False(ok);
            Assert.Contains("Outbound_000402", (string)error["error"]);

            // CancelToClosed is expected to set both the header and its single line to 150.
            await data.Post("ShippingService/CancelToClosed", new { shippingOrderId = orderId });
            Assert.Equal(150, await Status(data, orderId));
            // The line status is checked separately from the header, since the close and reopen
            // must move both.
            Assert.Equal(150, Convert.ToInt32(await data.Scalar("SELECT ORDER_STATUS_SC FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId))));

            // Now that the order is closed, the same call must succeed and bring header and line
            // back to 10.
            await data.Post("ShippingService/RevokerClosed", new { shippingOrderId = orderId });
            Assert.Equal(10, await Status(data, orderId));
            Assert.Equal(10, Convert.ToInt32(await data.Scalar("SELECT ORDER_STATUS_SC FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId))));
        }

        [Fact]
        public async Task O3_an_order_of_two_lines_is_allocated_line_by_line_and_its_cancel_line_by_line_gives_the_stock_back()
        {
            var data = await OutboundData.Create(host);
            // Created before any Stock call, so the first allocation attempt finds nothing to
            // take.
            var orderId = await data.CreateOrder(5, 8);

            // Without available stock nothing is allocated and the order stays new.
            var refused = ((JArray)await data.Post("AllocationAppService/AutoAllocateAsPossible", new { shippingOrderId = orderId })).First(r => (string)r["IS_OK"] == "N");
            Assert.Equal("Processor_OrderProcessor_000001", (string)refused["ERROR_MSG"]);
            // With nothing allocated the header must still be in status 10.
            Assert.Equal(10, await Status(data, orderId));

            // 20 of each SKU now sits at Loc, enough for 5 and 8.
            await data.Stock(20);
            Assert.Contains((JArray)await data.Post("AllocationAppService/AutoAllocateAsPossible", new { shippingOrderId = orderId }), r => (string)r["IS_OK"] == "Y");
            // Both lines fully allocated bring the header to 20.
            Assert.Equal(20, await Status(data, orderId));
            Assert.Equal(5m, data.Line(orderId, 1, "ALLOCATED_QTY"));
            Assert.Equal(8m, data.Line(orderId, 2, "ALLOCATED_QTY"));
            // The header total is the sum of the lines: 5 + 8 = 13.
            Assert.Equal(13m, data.Order(orderId, "TOTAL_ALLOCATED_QTY"));
            // Step(orderId, 20) reads the PROCESS_STATUS of the allocation step: 30 when every
            // line is allocated, 20 after the partial cancel, 10 after the full cancel below.
            Assert.Equal(30, data.Step(orderId, 20));
            // Each SKU's stock line carries exactly its order line's allocation, 5 and 8.
            Assert.Equal(5m, StockData.Dec(data.StockLine(data.Loc)["ALLOCATED_QTY"]));
            Assert.Equal(8m, StockData.Dec(data.StockLine2(data.Loc)["ALLOCATED_QTY"]));
            // One pick line is expected per allocated order line.
            Assert.Equal(2, data.Picks(orderId).Length);

            // Cancelling line 2 leaves the order part allocated with its allocation step in progress; then the rest.
            Assert.Contains((JArray)await data.Post("AllocationAppService/CancelAllocateAsPossible", new { shippingOrderId = orderId, lineIds = new[] { 2m } }), r => (string)r["IS_OK"] == "Y");
            // One line still allocated leaves the header at 15 and the step at 20.
            Assert.Equal(15, await Status(data, orderId));
            Assert.Equal(20, data.Step(orderId, 20));
            Assert.Equal(5m, data.Line(orderId, 1, "ALLOCATED_QTY"));
            Assert.Equal(0m, StockData.Dec(data.StockLine2(data.Loc)["ALLOCATED_QTY"]));
            Assert.Contains((JArray)await data.Post("AllocationAppService/CancelAllocateAsPossible", new { shippingOrderId = orderId }), r => (string)r["IS_OK"] == "Y");
            // Nothing allocated: header back to 10, totals 0 and step 10.
            Assert.Equal(10, await Status(data, orderId));
            Assert.Equal(0m, data.Line(orderId, 1, "ALLOCATED_QTY"));
            Assert.Equal(0m, data.Line(orderId, 2, "ALLOCATED_QTY"));
            Assert.Equal(0m, data.Order(orderId, "TOTAL_ALLOCATED_QTY"));
            Assert.Equal(10, data.Step(orderId, 20));
            Assert.Equal(0m, StockData.Dec(data.StockLine(data.Loc)["ALLOCATED_QTY"]));
            Assert.Equal(0m, StockData.Dec(data.StockLine2(data.Loc)["ALLOCATED_QTY"]));
        }

        /// <summary>
        /// ManualAllocate by SKU allocates only the line of that SKU from that SKU's stock; the
        /// second call completes the order, and a repeat on an allocated line is refused.
        /// </summary>
        [Fact]
        public async Task O3_manual_allocation_of_each_sku_of_an_order_allocates_its_line_from_its_stock_and_then_the_order()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            // Lines of 4 and 3 against 10 of each SKU.
            var orderId = await data.CreateOrder(4, 3);

            // The line's unset LPN, case and lot attributes select no stock; the other line keeps the order part allocated.
            await data.Post("AllocationAppService/ManualAllocate", new { shippingOrderId = orderId, skuId = data.Sku });
            Assert.Equal((4m, 0m), (data.Line(orderId, 1, "ALLOCATED_QTY"), data.Line(orderId, 2, "ALLOCATED_QTY")));
            // One of two lines allocated gives header 15 and allocation step 20, as after a
            // partial cancel.
            Assert.Equal(15, await Status(data, orderId));
            Assert.Equal(20, data.Step(orderId, 20));
            Assert.Equal(4m, StockData.Dec(data.StockLine(data.Loc)["ALLOCATED_QTY"]));

            await data.Post("AllocationAppService/ManualAllocate", new { shippingOrderId = orderId, skuId = data.Sku2 });
            Assert.Equal(3m, data.Line(orderId, 2, "ALLOCATED_QTY"));
            // Both lines allocated: header 20, step 30.
            Assert.Equal(20, await Status(data, orderId));
            Assert.Equal(30, data.Step(orderId, 20));
            Assert.Equal(3m, StockData.Dec(data.StockLine2(data.Loc)["ALLOCATED_QTY"]));
            // Pick rows sorted by order line; each must point at the lot and LPN that Stock wrote
            // for its own SKU.
            var picks = InboundData.Rows("SELECT ORDER_LINE_ID, LOT, LPN_ID, ALLOCATED_QTY FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @orderId ORDER BY ORDER_LINE_ID", new { orderId });
            Assert.Equal(new[] { (1m, data.Lot, data.Lpn, 4m), (2m, data.Lot2, data.Lpn2, 3m) },
                picks.Select(p => (StockData.Dec(p["ORDER_LINE_ID"]), (string)p["LOT"], (string)p["LPN_ID"], StockData.Dec(p["ALLOCATED_QTY"]))));

            // An allocated line is not allocated again.
            var (ok, error) = await data.Try("AllocationAppService/ManualAllocate", new { shippingOrderId = orderId, skuId = data.Sku });
            Assert.False(ok);
            Assert.Contains(data.Sku, (string)error["error"]);
        }

        /// <summary>
        /// With a by-SKU pre-allocation rule, pre-allocating a two-line order writes one
        /// reservation row per line and cancelling both line ids removes them and zeroes every
        /// total.
        /// </summary>
        [Fact]
        public async Task O3_pre_allocation_of_an_order_of_two_lines_reserves_each_line_once_and_its_cancel_gives_them_back()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            // The SKUs' pre-allocation rule (by SKU), which the order lines take when created.
            await data.Exec("INSERT INTO preallocate_rule (PREALLOCATE_RULE_ID, IS_ACTIVE, PREALLOCATE_LEVEL_SC) VALUES (@o, 'Y', 'BySku');" +
                            "INSERT INTO preallocate_rule_detail (PREALLOCATE_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, PACKAGE_LEVEL_SC) VALUES (@o, 1, 1, '1');" +
                            "UPDATE sku_rule SET PREALLOCATE_RULE_ID = @o WHERE OWNER_ID = @o;", ("@o", data.Owner));
            // Pre-allocation rows draw their ids from this number generator key, so it must exist
            // before the first reservation.
            InboundData.NumberRule("SHIPPING_PREALLOCATE_DETAIL", "PA");
            // Lines of 2 and 3 against 10 of each SKU, so both can be reserved in full.
            var orderId = await data.CreateOrder(2, 3);
            // Renders the order's reservation rows as line:qty pairs sorted by line, such as
            // "1:2,2:3" for 2 and 3 reserved, or "" when none remain, so one string compare checks
            // both row count and quantities.
            string Rows() => string.Join(",", InboundData.Rows("SELECT ORDER_LINE_ID, PREALLOCATED_QTY FROM shipping_preallocate_detail WHERE SHIPPING_ORDER_ID = @orderId ORDER BY ORDER_LINE_ID", new { orderId })
                .Select(r => StockData.Dec(r["ORDER_LINE_ID"]).ToString("0") + ":" + StockData.Dec(r["PREALLOCATED_QTY"]).ToString("0")));

            Assert.Contains((JArray)await data.Post("PreAllocationAppService/AutoProAllocateAsPossible", new { shippingOrderId = orderId }), r => (string)r["IS_OK"] == "Y");
            // Exactly one row per line: a second row for either line would change the string.
            Assert.Equal("1:2,2:3", Rows());
            // Each line and the header total (2 + 3 = 5) mirror the rows.
            Assert.Equal((2m, 3m, 5m), (data.Line(orderId, 1, "PREALLOCATED_QTY"), data.Line(orderId, 2, "PREALLOCATED_QTY"), data.Order(orderId, "TOTAL_PREALLOCATED_QTY")));
            // PREALLOCATED_STATUS_SC reaches 30 once both lines are fully reserved.
            Assert.Equal(30m, data.Order(orderId, "PREALLOCATED_STATUS_SC"));

            // Both line ids are passed explicitly here; the test after this one checks the call
            // without line ids.
            Assert.Contains((JArray)await data.Post("PreAllocationAppService/CancelAllocateAsPossible", new { shippingOrderId = orderId, lineIds = new[] { 1m, 2m } }), r => (string)r["IS_OK"] == "Y");
            // An empty string means no reservation rows are left for the order.
            Assert.Equal("", Rows());
            Assert.Equal((0m, 0m, 0m), (data.Line(orderId, 1, "PREALLOCATED_QTY"), data.Line(orderId, 2, "PREALLOCATED_QTY"), data.Order(orderId, "TOTAL_PREALLOCATED_QTY")));
        }

        /// <summary>
        /// The pre-allocation cancel sent without lineIds must release both lines of the order, not
        /// none.
        /// </summary>
        [Fact]
        public async Task O3_a_cancel_of_pre_allocation_without_line_ids_gives_back_both_lines_of_the_order()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            // Same by-SKU rule setup as the test above, keyed by the owner id.
            await data.Exec("INSERT INTO preallocate_rule (PREALLOCATE_RULE_ID, IS_ACTIVE, PREALLOCATE_LEVEL_SC) VALUES (@o, 'Y', 'BySku');" +
                            "INSERT INTO preallocate_rule_detail (PREALLOCATE_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, PACKAGE_LEVEL_SC) VALUES (@o, 1, 1, '1');" +
                            "UPDATE sku_rule SET PREALLOCATE_RULE_ID = @o WHERE OWNER_ID = @o;", ("@o", data.Owner));
            InboundData.NumberRule("SHIPPING_PREALLOCATE_DETAIL", "PA");
            var orderId = await data.CreateOrder(2, 3);
            // Reserves 2 and 3 before the cancel under test.
            Assert.Contains((JArray)await data.Post("PreAllocationAppService/AutoProAllocateAsPossible", new { shippingOrderId = orderId }), r => (string)r["IS_OK"] == "Y");

            // No lineIds property: the cancel must cover all of the order's lines.
            Assert.Contains((JArray)await data.Post("PreAllocationAppService/CancelAllocateAsPossible", new { shippingOrderId = orderId }), r => (string)r["IS_OK"] == "Y");
            // The count is converted to decimal for comparison with 0m; no reservation row may
            // remain.
            Assert.Equal(0m, Convert.ToDecimal(InboundData.Scalar("SELECT COUNT(*) FROM shipping_preallocate_detail WHERE SHIPPING_ORDER_ID = @orderId", new { orderId })));
            Assert.Equal((0m, 0m, 0m), (data.Line(orderId, 1, "PREALLOCATED_QTY"), data.Line(orderId, 2, "PREALLOCATED_QTY"), data.Order(orderId, "TOTAL_PREALLOCATED_QTY")));
        }

        /// <summary>
        /// Saves a packing list of one carton holding two list lines of the same SKU and checks its
        /// status, carton count, owner, totals and the refusal of an unknown order.
        /// </summary>
        [Fact]
        public async Task O11_a_packing_list_is_saved_with_its_cartons_and_their_lines()
        {
            var data = await OutboundData.Create(host);
            // An order of 5 is enough: the packing is saved without stock or picks.
            var orderId = await data.CreateOrder(5);
            var packingId = "PL" + data.Run;
            var carton = "CN" + data.Run;
            // AddPacking answers the packing id; the carton's list lines of 2 and 3 must add up on
            // the carton.
            Assert.Equal(packingId, (string)await data.Post("ShippingPackingService/AddPacking", new
            {
                SHIPPING_PACKING_ID = packingId,
                SHIPPING_ORDER_ID = orderId,
                packingdetail = new[]
                {
                    new { CARTON_NO = carton, packingdetaillist = new[] { new { SHIPPING_ORDER_ID = orderId, CARTON_NO = carton, SKU_ID = data.Sku, PACKING_QTY = 2m }, new { SHIPPING_ORDER_ID = orderId, CARTON_NO = carton, SKU_ID = data.Sku, PACKING_QTY = 3m } } }
                }
            }));

            // A freshly saved packing list is in status 15 with one carton counted.
            Assert.Equal(15, Convert.ToInt32(await data.Scalar("SELECT PACKING_STATUS_SC FROM shipping_packing WHERE SHIPPING_PACKING_ID = @p", ("@p", packingId))));
            Assert.Equal(1, Convert.ToInt32(await data.Scalar("SELECT TOTAL_CARTON_COUNT FROM shipping_packing WHERE SHIPPING_PACKING_ID = @p", ("@p", packingId))));
            // The list carries its order's owner and the total of its cartons; an unknown order has none.
            Assert.Equal(data.Owner + "/5.000000", await data.Scalar("SELECT CONCAT(OWNER_ID, '/', TOTAL_PACKING_QTY) FROM shipping_packing WHERE SHIPPING_PACKING_ID = @p", ("@p", packingId)));
            // The order id is prefixed with NO so it matches no order; the save fails with
            // ReviewService_000037.
            var (ok, error) = await data.Try("ShippingPackingService/AddPacking", new { SHIPPING_PACKING_ID = packingId + "X", SHIPPING_ORDER_ID = "NO" + orderId });
            Assert.False(ok);
            Assert.Contains("ReviewService_000037", (string)error["error"]);
            // The carton's quantity and the sum of its list lines are both 2 + 3 = 5.
            Assert.Equal(5m, await data.Scalar("SELECT CARTON_QTY FROM shipping_packing_detail WHERE SHIPPING_PACKING_ID = @p AND CARTON_NO = @c", ("@p", packingId), ("@c", carton)));
            Assert.Equal(5m, await data.Scalar("SELECT SUM(PACKING_QTY) FROM shipping_packing_detail_list WHERE CARTON_NO = @c", ("@c", carton)));
        }

        /// <summary>
        /// In a flow with a weighing step but no review, a packing list of two cartons moves to
        /// part weighed after the first carton and to weighed, with its step done, after the
        /// second.
        /// </summary>
        [Fact]
        public async Task O11_the_two_cartons_of_a_packing_list_in_a_flow_without_review_are_weighed_one_by_one()
        {
            var data = await OutboundData.Create(host);
            // WeightFlow adds step 42 and its codes before the order is created; no ReviewFlow is
            // called, so the flow has no review step.
            await data.WeightFlow();
            await data.Stock(10);
            // Picks 2 of the first SKU and 3 of the second.
            var (orderId, _) = await data.PickedOrder(2, 3);
            var packingId = "PL" + data.Run;
            // Builds one carton holding one list line of the given SKU and quantity for this
            // order.
            object Carton(string carton, string sku, decimal qty) => new { CARTON_NO = carton, packingdetaillist = new[] { new { SHIPPING_ORDER_ID = orderId, CARTON_NO = carton, SKU_ID = sku, PACKING_QTY = qty } } };
            // Carton CA holds the 2 of the first SKU, carton CB the 3 of the second; both are
            // suffixed with Run when stored.
            await data.Post("ShippingPackingService/AddPacking", new { SHIPPING_PACKING_ID = packingId, SHIPPING_ORDER_ID = orderId, packingdetail = new[] { Carton("CA" + data.Run, data.Sku, 2), Carton("CB" + data.Run, data.Sku2, 3) } });
            // Weighs one carton (the prefix plus Run), asserts the stored weight, and returns the
            // packing status together with the PROCESS_STATUS of step 42.
            async Task<(int, int)> Weigh(string carton, decimal weight)
            {
                await data.Post("ShippingOrderReviewAppService/WeightCarton", new { cartonNo = carton + data.Run, weightInfo = new { Weight = weight, IsWeight = true } });
                Assert.Equal(weight, await data.Scalar("SELECT CARTON_WEIGHT FROM shipping_packing_detail WHERE CARTON_NO = @c", ("@c", carton + data.Run)));
                return (Convert.ToInt32(await data.Scalar("SELECT PACKING_STATUS_SC FROM shipping_packing WHERE SHIPPING_PACKING_ID = @p", ("@p", packingId))), data.Step(orderId, 42));
            }

            // Part weighed (41, step in progress), then weighed (42, step done).
            Assert.Equal((41, 20), await Weigh("CA", 2.5m));
            Assert.Equal((42, 30), await Weigh("CB", 3.5m));
        }

        /// <summary>
        /// Attaching picks to a shipping container needs a customer on their order; with one, each
        /// pick's quantity lands in a new container of that customer.
        /// </summary>
        [Fact]
        public async Task O12_the_picks_of_two_lines_are_attached_to_a_new_shipping_container_of_their_customer()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var customer = "CU" + data.Run;
            // A customer row with zero pallet limits, enough for the container to be created for
            // it.
            await data.Exec("INSERT INTO customer (CUSTOMER_ID, CUSTOMER_NAME, PALLET_VOLUME_LIMIT, PALLET_WEIGHT_LIMIT) VALUES (@c, @c, 0, 0)", ("@c", customer));
            // Container ids come from this number rule, so it must exist before Attached runs.
            InboundData.NumberRule("SHIPPING_CONTAINER", "SC");

            // The picks of an order without a customer make no container.
            var (_, bare) = await data.PickedOrder(1, 1);
            var (ok, error) = await data.Try("ShippingContainerService/Attached", new { pickIds = bare });
            Assert.False(ok);
            // The refusal is Outbound_000325.
            Assert.Contains("Outbound_000325", (string)error["error"]);

            // The same flow for an order of 2 and 3 that names the customer.
            var (orderId, picks) = await data.PickedOrder(2, 3, customer);
            await data.Post("ShippingContainerService/Attached", new { pickIds = picks });
            // The container is located through the first pick's container detail row.
            var container = (string)InboundData.Scalar("SELECT SHIPPING_CONTAINER_ID FROM shipping_container_detail WHERE SHIPPING_ORDER_ID = @orderId AND PICK_ID = @pick", new { orderId, pick = picks[0] });
            // The new container carries the order's customer.
            Assert.Equal(customer, InboundData.Scalar("SELECT CUSTOMER_ID FROM shipping_container WHERE SHIPPING_CONTAINER_ID = @container", new { container }));
            Assert.Equal(2m, StockData.Dec(InboundData.Scalar("SELECT SCONTAINER_QTY FROM shipping_container_detail WHERE SHIPPING_CONTAINER_ID = @container AND PICK_ID = @pick", new { container, pick = picks[0] })));
            Assert.Equal(3m, StockData.Dec(InboundData.Scalar("SELECT SCONTAINER_QTY FROM shipping_container_detail WHERE SHIPPING_CONTAINER_ID = @container AND PICK_ID = @pick", new { container, pick = picks[1] })));
        }

        /// <summary>
        /// Loads both picks of an order onto a new load order, checks planned and loaded
        /// quantities, then completes the load and checks its status history.
        /// </summary>
        [Fact]
        public async Task O13_the_picks_of_two_lines_are_loaded_onto_a_load_order_and_the_loading_completed()
        {
            var data = await OutboundData.Create(host);
            // LoadFlow adds the loading step, the load codes and the load number rule before the
            // order exists.
            await data.LoadFlow();
            await data.Stock(10);
            var (_, picks) = await data.PickedOrder(2, 3);
            // AddLoadOrder answers the new load id; load mode 20 is the code LoadFlow registers.
            var load = (string)await data.Post("LoadOrderService/AddLoadOrder", new { LOAD_MODE = "20" });

            // Both picks go in one call with isCompleteLoad set, and one result is expected for
            // the whole call.
            var added = Assert.Single((JArray)await data.Post("LoadOrderService/AddLoadOrderDetails", new { odDto = picks.Select(p => new { LOAD_ID = load, PICK_ID = p }).ToArray(), isCompleteLoad = true }));
            Assert.Equal("Y", (string)added["IS_OK"]);
            // The planned quantity of each detail equals its pick: 2 and 3.
            Assert.Equal(2m, StockData.Dec(InboundData.Scalar("SELECT PLAN_LOAD_QTY FROM load_order_detail WHERE LOAD_ID = @load AND PICK_ID = @pick", new { load, pick = picks[0] })));
            Assert.Equal(3m, StockData.Dec(InboundData.Scalar("SELECT PLAN_LOAD_QTY FROM load_order_detail WHERE LOAD_ID = @load AND PICK_ID = @pick", new { load, pick = picks[1] })));

            // Both lines loaded in full: the load is part loaded (25) until it is completed (30).
            Assert.Equal(5m, StockData.Dec(InboundData.Scalar("SELECT SUM(LOAD_QTY) FROM load_order_detail WHERE LOAD_ID = @load", new { load })));
            Assert.Equal(5m, StockData.Dec(InboundData.Scalar("SELECT TOTAL_LOAD_QTY FROM load_order WHERE LOAD_ID = @load", new { load })));
            // LOAD_STATUS is compared as a string; 25 while loaded but not completed.
            Assert.Equal("25", InboundData.Scalar("SELECT LOAD_STATUS FROM load_order WHERE LOAD_ID = @load", new { load }));
            // LoadCompleteById with status 30 completes the load.
            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("LoadOrderService/LoadCompleteById", new { loadIds = new[] { load }, loadStatus = "30" }))["IS_OK"]);
            Assert.Equal("30", InboundData.Scalar("SELECT LOAD_STATUS FROM load_order WHERE LOAD_ID = @load", new { load }));
            // The status history row for 30 must carry an end date once the load is completed.
            Assert.NotNull(InboundData.Scalar("SELECT EXECUTE_E_DATE FROM load_status WHERE ORDER_ID = @load AND STATUS = 30", new { load }));
        }

        /// <summary>
        /// Takes one order of 2 and 1 through every added step in sequence (wave, pick, review,
        /// weighing, loading, shipping), checking header status, step progress and stock after
        /// each.
        /// </summary>
        [Fact]
        public async Task O4_to_O14_an_order_of_two_lines_goes_from_its_wave_through_pick_review_weighing_and_loading_to_shipping()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            // Every flow helper runs before CreateOrder, so the order's flow includes steps 200,
            // 40, 42 and 50 besides the ones Create set up.
            var template = await data.WaveTemplate();
            await data.ReviewFlow();
            await data.WeightFlow();
            await data.LoadFlow();
            var orderId = await data.CreateOrder(2, 1);
            // Asserts the header status, that the given step is done (30), and the column's value
            // on each SKU's stock line at loc; the ?. passes a missing stock line to StockData.Dec
            // as null.
            async Task Stage(int status, int step, decimal qty1, decimal qty2, string column, string loc)
            {
                Assert.Equal(status, await Status(data, orderId));
                Assert.Equal(30, data.Step(orderId, step));
                Assert.Equal(qty1, StockData.Dec(data.StockLine(loc)?[column]));
                Assert.Equal(qty2, StockData.Dec(data.StockLine2(loc)?[column]));
            }

            // RunWave on the plain template allocates the order while binding it to a wave.
            await data.Post("OutboundInfoService/RunWave", new { waveTemplateId = template, shippingOrderIds = new[] { orderId } });
            // Allocated: 2 and 1 on the stock lines at Loc.
            await Stage(20, 20, 2, 1, "ALLOCATED_QTY", data.Loc);
            var picks = data.Picks(orderId);
            // The first pick's target location; both SKUs are checked there in every later stage.
            var toLoc = (string)InboundData.Scalar("SELECT TO_LOC FROM shipping_pick_detail WHERE PICK_ID = @pick", new { pick = picks[0] });

            // Every pick must confirm with IS_OK Y.
            Assert.All((JArray)await data.Post("ShippingPickService/ConfirmPick", new { pickIds = picks }), r => Assert.Equal("Y", (string)r["IS_OK"]));
            await Stage(30, 30, 2, 1, "PICKED_QTY", toLoc);
            // 10 - 2 = 8 of the first SKU remain on hand at Loc after the pick moves 2 away.
            Assert.Equal(8m, StockData.Dec(data.StockLine(data.Loc)["INV_QTY"]));

            // The review packs each scanned unit into a carton and leaves the order to its next step, the weighing.
            foreach (var (pick, sku) in new[] { (picks[0], data.Sku), (picks[0], data.Sku), (picks[1], data.Sku2) })
                Assert.Equal("", (string)await data.Post("ReviewService/SaveOrderSkuReview", new { pickID = pick, cartonType = "", skuBarcode = sku, weightQty = 0m }));
            await Stage(40, 40, 2, 1, "PICKED_QTY", toLoc);
            // Reviewing ships nothing.
            Assert.Equal(0m, data.Order(orderId, "TOTAL_SHIPPED_QTY"));

            // Weighs every carton the review created for this order at 1.5 each.
            foreach (var carton in InboundData.Rows("SELECT CARTON_NO FROM shipping_packing_detail WHERE SHIPPING_ORDER_ID = @orderId", new { orderId }))
                await data.Post("ShippingOrderReviewAppService/WeightCarton", new { cartonNo = carton["CARTON_NO"], weightInfo = new { Weight = 1.5m, IsWeight = true } });
            await Stage(42, 42, 2, 1, "PICKED_QTY", toLoc);

            // Loads both picks in full and completes the load, as in the O13 load test.
            var load = (string)await data.Post("LoadOrderService/AddLoadOrder", new { LOAD_MODE = "20" });
            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("LoadOrderService/AddLoadOrderDetails", new { odDto = picks.Select(p => new { LOAD_ID = load, PICK_ID = p }).ToArray(), isCompleteLoad = true }))["IS_OK"]);
            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("LoadOrderService/LoadCompleteById", new { loadIds = new[] { load }, loadStatus = "30" }))["IS_OK"]);
            await Stage(50, 50, 2, 1, "PICKED_QTY", toLoc);

            // ShippingNew takes the load id; shipping the load ships the order.
            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("LoadOrderService/ShippingNew", new { orderIds = new[] { load } }))["IS_OK"]);
            // Shipped: header 60, step 60 done, and nothing left on hand at the pick location.
            await Stage(60, 60, 0, 0, "INV_QTY", toLoc);
            Assert.Equal(2m, data.Line(orderId, 1, "SHIPPED_QTY"));
            Assert.Equal(1m, data.Line(orderId, 2, "SHIPPED_QTY"));
            // Stock at Loc is untouched by the shipping itself: 10 - 2 = 8 and 10 - 1 = 9.
            Assert.Equal(8m, StockData.Dec(data.StockLine(data.Loc)["INV_QTY"]));
            Assert.Equal(9m, StockData.Dec(data.StockLine2(data.Loc)["INV_QTY"]));
        }

        /// <summary>
        /// A wave run on one order allocates it, binds it to one new wave of the template and
        /// refuses a second run on the same order.
        /// </summary>
        [Fact]
        public async Task O4_a_wave_run_on_an_order_allocates_it_and_binds_it_to_a_new_wave_of_the_template_once()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var template = await data.WaveTemplate();
            var orderId = await data.CreateOrder(4);

            // One result of the wave (its id as NEW_ID), besides any of the allocation the run starts.
            var run = Assert.Single(((JArray)await data.Post("OutboundInfoService/RunWave", new { waveTemplateId = template, shippingOrderIds = new[] { orderId } }))
                .Where(r => (string)r["NEW_ID"] != null));
            Assert.Equal("Y", (string)run["IS_OK"]);
            // The order must be flagged IS_WAVE Y and carry the new wave id.
            var waveId = (string)InboundData.Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @orderId AND IS_WAVE = 'Y'", new { orderId });
            Assert.Equal((string)run["NEW_ID"], waveId);
            // The wave row names the template and its single detail row names the order.
            Assert.Equal(template, InboundData.Scalar("SELECT WAVE_TEMPLATE_ID FROM wave WHERE WAVE_ID = @waveId", new { waveId }));
            Assert.Equal(orderId, InboundData.Scalar("SELECT SHIPPING_ORDER_ID FROM wave_detail WHERE WAVE_ID = @waveId", new { waveId }));
            // The run also allocated the order: status 20 and 4 allocated on the first SKU's stock
            // line.
            Assert.Equal(20, await Status(data, orderId));
            Assert.Equal(4m, StockData.Dec(data.StockLine(data.Loc)["ALLOCATED_QTY"]));

            // An order already in a wave is not run again.
            var again = Assert.Single((JArray)await data.Post("OutboundInfoService/RunWave", new { waveTemplateId = template, shippingOrderIds = new[] { orderId } }));
            Assert.Equal("N", (string)again["IS_OK"]);
            Assert.Equal("Outbound_001177", (string)again["ERROR_MSG"]);
        }

        /// <summary>
        /// A wave run over two orders, one whose id holds a single quote, binds both to one wave
        /// and counts the distinct SKUs across them.
        /// </summary>
        [Fact]
        public async Task O4_a_wave_run_on_two_orders_one_of_an_id_with_a_quote_counts_the_skus_of_both()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var template = await data.WaveTemplate();
            // The first order has one line of the first SKU under an id with a quote; the second
            // has lines of both SKUs.
            var orders = new[] { await data.CreateOrder(4, "SO'" + data.Run), await data.CreateOrder(3, 2) };

            // As in the test above, only the result carrying NEW_ID is the wave's.
            var run = Assert.Single(((JArray)await data.Post("OutboundInfoService/RunWave", new { waveTemplateId = template, shippingOrderIds = orders }))
                .Where(r => (string)r["NEW_ID"] != null));
            Assert.Equal("Y", (string)run["IS_OK"]);
            var waveId = (string)run["NEW_ID"];
            // Both orders carry the same wave id, so the order with the quote was not dropped from
            // the run.
            Assert.Equal(new[] { waveId, waveId }, orders.Select(orderId => (string)InboundData.Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @orderId", new { orderId })));
            // The first SKU appears in both orders and the second in one, so the wave counts 2
            // distinct SKUs.
            Assert.Equal(2m, StockData.Dec(InboundData.Scalar("SELECT SKU_COUNT FROM wave WHERE WAVE_ID = @waveId", new { waveId })));
        }

        /// <summary>
        /// The template's own run (CreateWaves) picks up the owner's two new orders through its
        /// filter, binds both to one wave, marks their wave step done, and finds nothing on a
        /// second run.
        /// </summary>
        [Fact]
        public async Task O4_a_templates_own_run_binds_its_two_orders_to_one_new_wave_and_marks_their_wave_step_once()
        {
            var data = await OutboundData.Create(host);
            // No Stock call: this test checks binding and the wave step only.
            var template = await data.WaveTemplate();
            // TemplateRun sets the run size and the owner filter; orders of other runs' owners are
            // not taken.
            await data.TemplateRun(template);
            var orders = new[] { await data.CreateOrder(4, 3), await data.CreateOrder(2, 1) };

            // CreateWaves is given the template id and answers one result carrying the new wave's
            // id.
            var run = Assert.Single((JArray)await data.Post("WaveTemplateAppService/CreateWaves", new { ids = new[] { template } }));
            Assert.Equal("Y", (string)run["IS_OK"]);
            var waveId = (string)run["NEW_ID"];
            // The wave names the template and counts both orders.
            Assert.Equal((template, 2m), ((string)InboundData.Scalar("SELECT WAVE_TEMPLATE_ID FROM wave WHERE WAVE_ID = @waveId", new { waveId }),
                StockData.Dec(InboundData.Scalar("SELECT ORDER_COUNT FROM wave WHERE WAVE_ID = @waveId", new { waveId }))));
            // Both sides are sorted by id so the comparison does not depend on insertion order.
            Assert.Equal(orders.Order(), InboundData.Rows("SELECT SHIPPING_ORDER_ID FROM wave_detail WHERE WAVE_ID = @waveId ORDER BY SHIPPING_ORDER_ID", new { waveId }).Select(r => (string)r["SHIPPING_ORDER_ID"]));
            foreach (var orderId in orders)
            {
                Assert.Equal(("Y", waveId), ((string)InboundData.Scalar("SELECT IS_WAVE FROM shipping_order WHERE SHIPPING_ORDER_ID = @orderId", new { orderId }),
                    (string)InboundData.Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @orderId", new { orderId })));
                // Step 200, the wave step WaveTemplate added, is done on each order.
                Assert.Equal(30, data.Step(orderId, 200));
            }

            // The waved orders are not taken again: the run finds none.
            var again = Assert.Single((JArray)await data.Post("WaveTemplateAppService/CreateWaves", new { ids = new[] { template } }));
            Assert.Equal(("N", "Outbound_000278"), ((string)again["IS_OK"], (string)again["ERROR_MSG"]));
        }

        /// <summary>
        /// Closing a wave whose order is still allocated is refused; once the allocation is
        /// cancelled the close succeeds and closes the order and its lines too.
        /// </summary>
        [Fact]
        public async Task O4_a_wave_is_closed_with_its_order_only_once_its_allocation_is_cancelled()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var template = await data.WaveTemplate();
            var orderId = await data.CreateOrder(1, 2);
            // RunWave allocates the order of 1 and 2 and binds it to a wave.
            await data.Post("OutboundInfoService/RunWave", new { waveTemplateId = template, shippingOrderIds = new[] { orderId } });
            var waveId = (string)InboundData.Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @orderId", new { orderId });
            // Closes the wave and returns its single result.
            async Task<JToken> Close() => Assert.Single((JArray)await data.Post("ShippingWaveService/NewCloseWave", new { waveIds = waveId }));

            var refused = await Close();
            // Refused while the order holds an allocation, with Outbound_000487.
            Assert.Equal(("N", "Outbound_000487"), ((string)refused["IS_OK"], (string)refused["ERROR_MSG"]));
            // Cancelling the allocation is what lets the same close succeed.
            await data.Post("AllocationAppService/CancelAllocateAsPossible", new { shippingOrderId = orderId });
            Assert.Equal("Y", (string)(await Close())["IS_OK"]);
            // The wave status is read as a string; 150 is the closed status.
            Assert.Equal("150", InboundData.Scalar("SELECT WAVE_STATUS_SC FROM wave WHERE WAVE_ID = @waveId", new { waveId }));
            Assert.Equal(150, await Status(data, orderId));
            Assert.Equal(150m, data.Line(orderId, 2, "ORDER_STATUS_SC"));
            Assert.NotNull(await data.Scalar("SELECT CLOSED_DATE FROM shipping_order WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId)));
        }

        [Fact]
        public async Task O7_a_waves_pick_tasks_are_generated_from_the_picks_of_its_two_lines_distributed_split_assigned_and_cancelled()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var template = await data.WaveTemplate();
            var orderId = await data.CreateOrder(2, 3);
            await data.Post("OutboundInfoService/RunWave", new { waveTemplateId = template, shippingOrderIds = new[] { orderId } });
            var waveId = (string)InboundData.Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @orderId", new { orderId });
            // The run left one pick per order line, both bound to the wave.
            Assert.Equal(2L, InboundData.Scalar("SELECT COUNT(*) FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @orderId AND WAVE_ID = @waveId", new { orderId, waveId }));

            // A task generation rule keyed by the template id is set on the template; Loc's zone
            // and an area detail use the same id, tying the stock's location to the rule.
            await data.Exec("INSERT INTO generate_task_rule (GENERATE_TASK_RULE_ID, BILL_TYPE, EXCUTE_MODE) VALUES (@t, 'ShippingOrder', 'Allocated');" +
                            "INSERT INTO generate_task_rule_detail (GENERATE_TASK_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE, TASK_DIMENSION, TASK_STATUS, PICK_TASK_TYPE) VALUES (@t, 1, 1, 'Y', 'OWNER_ID', '10', 'PIECE');" +
                            "UPDATE wave_template SET GENERATE_TASK_RULE_ID = @t WHERE WAVE_TEMPLATE_ID = @t;" +
                            "UPDATE location SET ZONE_ID = @t WHERE LOC = @l; INSERT INTO area_detail (AREA_ID, LINE_ID, ZONE_ID) VALUES (@t, 1, @t)", ("@t", template), ("@l", data.Loc));
            // Wave pick task ids come from this number rule.
            InboundData.NumberRule("WAVE_PICK_TASK", "WT");

            // Generates the task from the wave's picks.
            await data.Post("WaveAppService/CreateWavePickTask", new { waveId });
            var task = (string)InboundData.Scalar("SELECT TASK_ID FROM wave_pick_task WHERE WAVE_ID = @waveId", new { waveId });
            Assert.NotNull(task);
            // The task starts in status 10, the TASK_STATUS the rule's detail sets.
            Assert.Equal("10", InboundData.Scalar("SELECT TASK_STATUS FROM wave_pick_task WHERE TASK_ID = @task", new { task }));
            // The task lines carry the order's whole pick quantity, 2 + 3 = 5.
            Assert.Equal(5m, StockData.Dec(InboundData.Scalar("SELECT SUM(PICKED_QTY) FROM wave_pick_task_detail WHERE TASK_ID = @task AND SHIPPING_ORDER_ID = @orderId", new { task, orderId })));
            // Both picks are flagged as having produced a task.
            Assert.Equal(2L, InboundData.Scalar("SELECT COUNT(*) FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @orderId AND IS_GENERATED_TASK = 'Y'", new { orderId }));

            // Distributed, the new task is provided for assignment (20); a second distribution is refused.
            Assert.Empty((JArray)await data.Post("WavePickTaskService/Distribute", new { ids = new[] { task } }));
            Assert.Equal("20", InboundData.Scalar("SELECT TASK_STATUS FROM wave_pick_task WHERE TASK_ID = @task", new { task }));
            Assert.Equal("N", (string)Assert.Single((JArray)await data.Post("WavePickTaskService/Distribute", new { ids = new[] { task } }))["IS_OK"]);

            // Each task line keeps its order line; line 2 split off to a task of its own, assigned by hand; line 1's
            // cancel gives back its allocation.
            var lines = InboundData.Rows("SELECT GUID, ORDER_LINE_ID FROM wave_pick_task_detail WHERE TASK_ID = @task ORDER BY ORDER_LINE_ID", new { task });
            Assert.Equal(new[] { 1m, 2m }, lines.Select(l => StockData.Dec(l["ORDER_LINE_ID"])));
            await data.Post("WavePickTaskService", new object[] { new { method = "Init", args = new { taskId = task } }, new { method = "SplitWavePickTaskDetail", args = new { guIds = new[] { lines[1]["GUID"] } } } });
            // The split line's task id is read back; it must differ from the first task.
            var split = (string)InboundData.Scalar("SELECT TASK_ID FROM wave_pick_task_detail WHERE SHIPPING_ORDER_ID = @orderId AND ORDER_LINE_ID = 2", new { orderId });
            Assert.NotEqual(task, split);
            // The split task is assigned to admin, recorded in ASSIGN_BY.
            await data.Post("WavePickTaskService/ManualAssign", new { taskId = split, userId = "admin" });
            Assert.Equal("admin", InboundData.Scalar("SELECT ASSIGN_BY FROM wave_pick_task WHERE TASK_ID = @split", new { split }));
            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("WaveAppService/CancelWavePickTaskDetail", new { orderInfos = new[] { new { OrderId = task, GuIds = new[] { lines[0]["GUID"] } } } }))["IS_OK"]);
            Assert.Equal(0m, data.Line(orderId, 1, "ALLOCATED_QTY"));
            Assert.Equal(0m, StockData.Dec(data.StockLine(data.Loc)["ALLOCATED_QTY"]));
            Assert.Equal(3m, StockData.Dec(data.StockLine2(data.Loc)["ALLOCATED_QTY"]));
        }

        /// <summary>
        /// A pick task search filtered only by a customer id that no task line carries, with no
        /// creation date bounds, returns no task.
        /// </summary>
        [Fact]
        public async Task O7_a_task_search_by_a_customer_no_task_line_has_and_no_date_finds_no_task()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var template = await data.WaveTemplate();
            var orderId = await data.CreateOrder(2, 3);
            // The wave and its task are built as in the test above.
            await data.Post("OutboundInfoService/RunWave", new { waveTemplateId = template, shippingOrderIds = new[] { orderId } });
            var waveId = (string)InboundData.Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @orderId", new { orderId });
            await data.Exec("INSERT INTO generate_task_rule (GENERATE_TASK_RULE_ID, BILL_TYPE, EXCUTE_MODE) VALUES (@t, 'ShippingOrder', 'Allocated');" +
                            "INSERT INTO generate_task_rule_detail (GENERATE_TASK_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE, TASK_DIMENSION, TASK_STATUS, PICK_TASK_TYPE) VALUES (@t, 1, 1, 'Y', 'OWNER_ID', '10', 'PIECE');" +
                            "UPDATE wave_template SET GENERATE_TASK_RULE_ID = @t WHERE WAVE_TEMPLATE_ID = @t;" +
                            "UPDATE location SET ZONE_ID = @t WHERE LOC = @l; INSERT INTO area_detail (AREA_ID, LINE_ID, ZONE_ID) VALUES (@t, 1, @t)", ("@t", template), ("@l", data.Loc));
            InboundData.NumberRule("WAVE_PICK_TASK", "WT");
            await data.Post("WaveAppService/CreateWavePickTask", new { waveId });
            // The task exists, so an empty search result comes from the customer filter alone.
            Assert.NotNull(InboundData.Scalar("SELECT TASK_ID FROM wave_pick_task WHERE WAVE_ID = @waveId", new { waveId }));

            // The customer filter holds although no creation date bounds the search: the task of this wave is not found.
            Assert.Empty((JArray)await data.Post("WavePickTaskService/SeachTask", new
            {
                searchParameters = new
                {
                    QueryModel = new { Items = new[] { new { Field = "CUSTOMER_ID", Method = "EQ", Value = "C" + data.Run } } },
                    PageInfo = new { CurrentPage = 1, PageSize = 10, SortField = "TASK_ID", SortDirection = "ASC" }
                }
            }));
        }

        /// <summary>
        /// A wave with stock-up mode ORDER stocks up both lines of its order on WaveStockup, and
        /// WaveCancelStockup removes every stock-up row and resets quantities and the step.
        /// </summary>
        [Fact]
        public async Task O5_the_two_lines_of_a_waves_order_are_stocked_up_by_the_wave_and_its_cancel_takes_the_stock_up_back()
        {
            var data = await OutboundData.Create(host);
            // StockupFlow adds step 80 and the stock-up rule before the stock and order are
            // created.
            await data.StockupFlow();
            await data.Stock(10);
            // Mode ORDER leaves the order's stock-up to the wave.
            var template = await data.WaveTemplate("ORDER");
            var orderId = await data.CreateOrder(4, 3);
            await data.Post("OutboundInfoService/RunWave", new { waveTemplateId = template, shippingOrderIds = new[] { orderId } });
            var waveId = (string)InboundData.Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @orderId", new { orderId });

            // Stocks up the whole wave.
            await data.Post("WaveAppService/WaveStockup", new { waveId });
            // Each line is stocked up in full, 4 and 3; the wave's rows add up to 7, and step 80
            // is done.
            Assert.Equal(4m, data.Line(orderId, 1, "STOCKUP_QTY"));
            Assert.Equal(3m, data.Line(orderId, 2, "STOCKUP_QTY"));
            Assert.Equal(7m, StockData.Dec(InboundData.Scalar("SELECT SUM(STOCKUP_QTY) FROM shipping_stockup_detail WHERE WAVE_ID = @waveId", new { waveId })));
            Assert.Equal(30, data.Step(orderId, 80));

            // Cancelling by wave id answers one result with IS_OK Y.
            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("WaveStockupService/WaveCancelStockup", new { Waveids = new[] { waveId } }))["IS_OK"]);
            Assert.Equal(0m, data.Line(orderId, 1, "STOCKUP_QTY"));
            Assert.Equal(0m, data.Order(orderId, "TOTAL_STOCKUP_QTY"));
            // No stock-up row remains for the wave, and step 80 goes back to 10.
            Assert.Equal(0L, InboundData.Scalar("SELECT COUNT(*) FROM shipping_stockup_detail WHERE WAVE_ID = @waveId", new { waveId }));
            Assert.Equal(10, data.Step(orderId, 80));
        }

        /// <summary>
        /// A wave stock-up stocks up both lines when the first SKU's code holds a single quote.
        /// </summary>
        [Fact]
        public async Task O5_a_waves_order_whose_first_sku_code_holds_a_quote_is_stocked_up_by_the_wave_on_both_lines()
        {
            // skuPrefix "S'" makes Sku contain a quote; Sku2 is built from its own letter and has
            // none.
            var data = await OutboundData.Create(host, "S'");
            await data.StockupFlow();
            await data.Stock(10);
            var template = await data.WaveTemplate("ORDER");
            var orderId = await data.CreateOrder(4, 3);
            await data.Post("OutboundInfoService/RunWave", new { waveTemplateId = template, shippingOrderIds = new[] { orderId } });
            var waveId = (string)InboundData.Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @orderId", new { orderId });

            await data.Post("WaveAppService/WaveStockup", new { waveId });
            // Both lines are stocked up in full.
            Assert.Equal((4m, 3m), (data.Line(orderId, 1, "STOCKUP_QTY"), data.Line(orderId, 2, "STOCKUP_QTY")));
            // The rows found by the quoted SKU code add up to that line's 4.
            Assert.Equal(4m, StockData.Dec(InboundData.Scalar("SELECT SUM(STOCKUP_QTY) FROM shipping_stockup_detail WHERE WAVE_ID = @waveId AND SKU_ID = @sku", new { waveId, sku = data.Sku })));
        }

        /// <summary>
        /// Three cases: case splitting on with the pallet limit, case splitting off with the pallet
        /// limit, and case splitting off with a carton limit on the loose pieces.
        /// </summary>
        [Theory]
        [InlineData("Y", false)]
        [InlineData("N", false)]
        [InlineData("N", true)]
        public async Task O5_a_store_wave_whose_units_each_outweigh_the_customers_empty_pallet_or_carton_answers_and_keeps_its_two_lines_whole(string caseSplit, bool carton)
        {
            // As CustomerData.StoreStockup, but the customer's pallet (or, with carton, the template's carton for the loose
            // pieces) holds 0.05 while a piece weighs 0.1 and a case 1.
            var data = await OutboundData.Create(host);
            // Stock-up flow first, then a template with mode STORE, then 20 of each SKU.
            await data.StockupFlow();
            var template = await data.WaveTemplate("STORE");
            await data.Stock(20);
            // Customer id C plus Run, created in the SQL below.
            var customer = "C" + data.Run;
            // Marks both lots usable, adds a distribute rule keyed by the template, sets
            // pick-then-sow with LPN splitting and the case-split flag from the data, gives the
            // customer a pallet weight limit of 0.05, sizes the case level and adds a pack level 6
            // in KG.
            await data.Exec("UPDATE lot_attribute SET SKU_PROPERTY = 'OK' WHERE LOT IN (@lot, @lot2); INSERT INTO distribute_rule (DISTRIBUTE_RULE_ID, IS_ACTIVE) VALUES (@t, 'Y'); INSERT INTO distribute_rule_detail (DISTRIBUTE_RULE_ID, LINE_ID) VALUES (@t, 1);" +
                            "UPDATE wave_template SET DISTRIBUTE_RULE_ID = @t, WAVE_OPERATION_MODE = 'PICKTHENSOW', IS_LPN_SPLIT = 'Y', IS_CASE_SPLIT = @split WHERE WAVE_TEMPLATE_ID = @t;" +
                            "INSERT INTO customer (CUSTOMER_ID, CUSTOMER_NAME, PALLET_VOLUME_LIMIT, PALLET_WEIGHT_LIMIT) VALUES (@c, @c, 1000, 0.05);" +
                            "UPDATE pack_detail SET LENGTH = 10, WIDTH = 10, HEIGHT = 10 WHERE PACK_ID = @p AND PACK_LEVEL = '3';" +
                            "INSERT INTO pack_detail (PACK_ID, PACK_LEVEL, QTY, PACK_QTY, UOM, UOM_ID, UOM_RATE, WH_ID) VALUES (@p, '6', 1, 1, 'KG', 'KG', 1, 'T1.W1')",
                ("@lot", data.Lot), ("@lot2", data.Lot2), ("@t", template), ("@split", caseSplit), ("@c", customer), ("@p", data.Pack));
            // Container ids come from this number rule.
            InboundData.NumberRule("SHIPPING_CONTAINER", "SC");
            if (carton)
            {
                // The carton variant turns LPN splitting off and stock-up splitting on, and points
                // the template at a carton of its own id with weight limit 0.05.
                await data.Exec("UPDATE wave_template SET IS_LPN_SPLIT = 'N', IS_STOCKUP_SPLIT = 'Y', CARTON_ID = @t WHERE WAVE_TEMPLATE_ID = @t;" +
                                "INSERT INTO carton (CARTON_ID, CAPACITY_FACTOR, GROSS_WGT, NET_WGT, TARE_WGT, USE_SEQ, WEIGHT_FACTOR, WEIGHT_LIMIT, VOLUME_LIMIT) VALUES (@t, 1, 0, 0, 0, 1, 1, 0.05, 1000)", ("@t", template));
                // The carton variant also needs LPN ids from this number rule.
                InboundData.NumberRule("LPN_ID", "LP");
            }
            // Lines of 3 and 2 for the customer, run on the wave.
            var orderId = await data.CreateOrder(3, 2, customer);
            await data.Post("OutboundInfoService/RunWave", new { waveTemplateId = template, shippingOrderIds = new[] { orderId } });
            var waveId = (string)InboundData.Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @orderId", new { orderId });

            // The stock-up answers (no pallet after pallet for a unit none can take), and each line stays one row of its quantity.
            var run = await data.Post("WaveStockupService/WaveAutoStockup", new { Waveids = new[] { waveId } }).WaitAsync(TimeSpan.FromMinutes(1));
            // One result, IS_OK Y.
            Assert.Equal("Y", (string)Assert.Single((JArray)run)["IS_OK"]);
            Assert.Equal(new[] { (1m, 3m), (2m, 2m) }, InboundData.Rows("SELECT ORDER_LINE_ID, STOCKUP_QTY FROM shipping_stockup_detail WHERE SHIPPING_ORDER_ID = @orderId ORDER BY ORDER_LINE_ID", new { orderId })
                .Select(r => (StockData.Dec(r["ORDER_LINE_ID"]), StockData.Dec(r["STOCKUP_QTY"]))));
        }

        /// <summary>
        /// When the stock-up of one order line has to take from two locations, each part gets its
        /// own stock-up line number.
        /// </summary>
        [Fact]
        public async Task O5_an_order_line_stocked_up_by_the_wave_from_two_locations_gets_a_stockup_line_numbered_from_each()
        {
            // 20 of the SKU in its location and 10 received onto the dock: the line of 25 takes stock from both.
            var (data, orders, wave) = await CustomerData.StoreWave(host, 25);
            // Received puts 10 of the first SKU and 1 of the second onto Dock as a new lot with
            // attribute A.
            await data.Received("A", 10, 1);
            // Marks every lot of the owner usable, including the ones just received.
            await data.Exec("UPDATE lot_attribute SET SKU_PROPERTY = 'OK' WHERE OWNER_ID = @o", ("@o", data.Owner));

            // Stocks up the wave; one result with IS_OK Y.
            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("WaveStockupService/WaveAutoStockup", new { Waveids = new[] { wave } }))["IS_OK"]);
            var lines = InboundData.Rows("SELECT LINE_ID, LOC, STOCKUP_QTY FROM shipping_stockup_detail WHERE SHIPPING_ORDER_ID = @order ORDER BY LINE_ID", new { order = orders[0] });
            // The two rows of the order are numbered 10001 and 10002.
            Assert.Equal(new[] { 10001m, 10002m }, lines.Select(l => StockData.Dec(l["LINE_ID"])));
            // Both locations are compared after sorting, since the order the locations are taken
            // in is not checked.
            Assert.Equal(new[] { data.Dock, data.Loc }.OrderBy(l => l), lines.Select(l => (string)l["LOC"]).OrderBy(l => l));
            // The two rows together cover the line's 25, as does the line's own stock-up quantity.
            Assert.Equal(25m, lines.Sum(l => StockData.Dec(l["STOCKUP_QTY"])));
            Assert.Equal(25m, data.Line(orders[0], 1, "STOCKUP_QTY"));
        }

        /// <summary>
        /// One WaveAutoStockup call over a closed and an open wave answers a refusal for the closed
        /// one and still stocks up the open one.
        /// </summary>
        [Fact]
        public async Task O5_two_waves_stocked_up_in_one_call_answer_for_both_the_closed_one_refused_and_the_open_one_stocked_up()
        {
            var data = await OutboundData.Create(host);
            await data.StockupFlow();
            await data.Stock(10);
            var template = await data.WaveTemplate("ORDER");
            var waves = new string[2];
            // Two orders, each run into a wave of its own; their ids are kept by index.
            foreach (var i in new[] { 0, 1 })
            {
                var orderId = await data.CreateOrder(4, 3);
                await data.Post("OutboundInfoService/RunWave", new { waveTemplateId = template, shippingOrderIds = new[] { orderId } });
                waves[i] = (string)InboundData.Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @orderId", new { orderId });
            }
            // Wave 0 is closed before the stock-up call.
            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("ShippingWaveService/NewCloseWave", new { waveIds = waves[0] }))["IS_OK"]);

            // Both waves in one call.
            var results = (JArray)await data.Post("WaveStockupService/WaveAutoStockup", new { Waveids = waves });
            // Exactly one result names the closed wave; it must be N with Outbound_000494.
            var refused = Assert.Single(results, r => (string)r["DATA_ID"] == waves[0]);
            Assert.Equal(("N", "Outbound_000494"), ((string)refused["IS_OK"], (string)refused["ERROR_MSG"]));
            // The open wave is stocked up in full: 4 + 3 = 7.
            Assert.Equal(7m, StockData.Dec(InboundData.Scalar("SELECT SUM(STOCKUP_QTY) FROM shipping_stockup_detail WHERE WAVE_ID = @w", new { w = waves[1] })));
        }

        /// <summary>
        /// A store wave that splits cases stocks up two customer orders whose quantities are all
        /// below a case, as loose pieces only.
        /// </summary>
        [Fact]
        public async Task O5_the_loose_pieces_of_two_orders_of_a_customer_stocked_up_by_a_store_wave_that_splits_cases_are_all_stocked_up_as_pieces()
        {
            var data = await OutboundData.Create(host);
            await data.StockupFlow();
            await data.Stock(10);
            // Mode STORE, then the data below turns the template to pick-then-sow with stock-up
            // splitting.
            var template = await data.WaveTemplate("STORE");
            var customer = "CU" + data.Run;
            // A customer, the owner's distribute rule, the stock's lots of usable goods (SKU_PROPERTY OK, which the store
            // stock-up takes), and the template picks then sows and splits the stock-up into cases and pieces.
            await data.Exec("UPDATE lot_attribute SET SKU_PROPERTY = 'OK' WHERE OWNER_ID = @o;" +
                            "INSERT INTO customer (CUSTOMER_ID, CUSTOMER_NAME, PALLET_VOLUME_LIMIT, PALLET_WEIGHT_LIMIT) VALUES (@c, @c, 0, 0);" +
                            "INSERT INTO distribute_rule (DISTRIBUTE_RULE_ID, IS_ACTIVE) VALUES (@o, 'Y');" +
                            "INSERT INTO distribute_rule_detail (DISTRIBUTE_RULE_ID, LINE_ID, IS_CONTAINS_ORDERPOOL) VALUES (@o, 1, 'N');" +
                            "UPDATE wave_template SET WAVE_OPERATION_MODE = 'PICKTHENSOW', IS_STOCKUP_SPLIT = 'Y', DISTRIBUTE_RULE_ID = @o WHERE WAVE_TEMPLATE_ID = @t",
                ("@c", customer), ("@o", data.Owner), ("@t", template));
            // Two orders of 3 and 3 for the customer, run on one wave together.
            var orders = new[] { await data.CreateOrder(3, 3, customer), await data.CreateOrder(3, 3, customer) };
            // Both orders go into one wave; the wave id is read from the first order.
            await data.Post("OutboundInfoService/RunWave", new { waveTemplateId = template, shippingOrderIds = orders });
            var waveId = (string)InboundData.Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @orderId", new { orderId = orders[0] });

            // No result may be N; the number of results is not checked.
            Assert.DoesNotContain((JArray)await data.Post("WaveStockupService/WaveAutoStockup", new { Waveids = new[] { waveId } }), r => (string)r["IS_OK"] == "N");
            // 3 + 3 of each SKU on the location is less than a case of 10, so every stock-up line is loose pieces.
            foreach (var orderId in orders)
                Assert.Equal(new[] { "PIECE/3", "PIECE/3" }, InboundData.Rows("SELECT CONCAT(STOCKUP_MODE, '/', CAST(STOCKUP_QTY AS SIGNED)) AS R FROM shipping_stockup_detail WHERE SHIPPING_ORDER_ID = @orderId ORDER BY SKU_ID", new { orderId })
                    .Select(r => (string)r["R"]));
        }

        /// <summary>
        /// Stocks up a two-line order in full with AutoStockup, checks that the rows keep the
        /// stock's location and lot and hold it against a second order, then confirms each SKU's
        /// stock-up into picks.
        /// </summary>
        [Fact]
        public async Task O6_an_order_of_two_lines_is_stocked_up_in_full_and_confirmed_into_picks()
        {
            var data = await OutboundData.Create(host);
            // StockupFlow adds step 80 and the stock-up rule that tracks LOC and LOT.
            await data.StockupFlow();
            await data.Stock(10);
            var orderId = await data.CreateOrder(4, 3);

            // The order id goes as a plain string; no result may be N.
            var results = (JArray)await data.Post("OutboundInfoService/AutoStockup", new { shippingorderids = orderId });
            Assert.DoesNotContain(results, r => (string)r["IS_OK"] == "N");
            // Rows of each SKU add up to its line: 4 for the first, 3 for the second.
            Assert.Equal(4m, StockData.Dec(InboundData.Scalar("SELECT SUM(STOCKUP_QTY) FROM shipping_stockup_detail WHERE SHIPPING_ORDER_ID = @orderId AND SKU_ID = @sku", new { orderId, sku = data.Sku })));
            Assert.Equal(3m, StockData.Dec(InboundData.Scalar("SELECT SUM(STOCKUP_QTY) FROM shipping_stockup_detail WHERE SHIPPING_ORDER_ID = @orderId AND SKU_ID = @sku", new { orderId, sku = data.Sku2 })));
            Assert.Equal(4m, data.Line(orderId, 1, "STOCKUP_QTY"));
            Assert.Equal(3m, data.Line(orderId, 2, "STOCKUP_QTY"));
            // Header total 4 + 3 = 7, stock-up status 30, step 80 done.
            Assert.Equal(7m, data.Order(orderId, "TOTAL_STOCKUP_QTY"));
            Assert.Equal(30m, data.Order(orderId, "STOCKUP_STATUS_SC"));
            Assert.Equal(30, data.Step(orderId, 80));
            // The rows keep the stock's location and lot, which the rule tracks, and hold that stock from a second order.
            Assert.Equal(data.Loc + "/" + data.Lot, InboundData.Scalar("SELECT CONCAT(LOC, '/', LOT) FROM shipping_stockup_detail WHERE SHIPPING_ORDER_ID = @orderId AND SKU_ID = @sku", new { orderId, sku = data.Sku }));
            // A second order of 8 and 8 against 10 of each SKU.
            var second = await data.CreateOrder(8, 8);
            await data.Post("OutboundInfoService/AutoStockup", new { shippingorderids = second });
            // Only the units the first order did not take remain: 10 - 4 = 6 and 10 - 3 = 7.
            Assert.Equal(6m, data.Line(second, 1, "STOCKUP_QTY"));
            Assert.Equal(7m, data.Line(second, 2, "STOCKUP_QTY"));

            // Each SKU's stock-up is confirmed into picked pick lines of its order line; the first SKU alone leaves the
            // order part picked, its pick step in progress.
            await data.Post("ShippingOrderStockupConfirmAppService/ManualStockupConfirm", new { shippingOrderId = orderId, skuId = data.Sku });
            Assert.Equal(4m, data.Line(orderId, 1, "PICKED_QTY"));
            Assert.Equal(0m, data.Line(orderId, 2, "PICKED_QTY"));
            // One of two lines picked: header 25, pick step 20.
            Assert.Equal(25, await Status(data, orderId));
            Assert.Equal(20, data.Step(orderId, 30));
            await data.Post("ShippingOrderStockupConfirmAppService/ManualStockupConfirm", new { shippingOrderId = orderId, skuId = data.Sku2 });
            Assert.Equal(4m, data.Line(orderId, 1, "PICKED_QTY"));
            Assert.Equal(3m, data.Line(orderId, 2, "PICKED_QTY"));
            Assert.Equal(30, await Status(data, orderId));
        }

        /// <summary>
        /// A whole stock-up over two orders in one call stocks up each line in full and gives each
        /// order its own totals.
        /// </summary>
        [Fact]
        public async Task O6_two_orders_of_two_lines_stocked_up_whole_keep_each_lines_quantity_and_their_own_totals()
        {
            var data = await OutboundData.Create(host);
            await data.StockupFlow();
            await data.Stock(10);
            // Orders of 4 and 3 and of 2 and 5: 6 of the first SKU and 8 of the second, within the
            // 10 of each.
            var orders = new[] { await data.CreateOrder(4, 3), await data.CreateOrder(2, 5) };

            // Both ids comma-joined with isWholeStockup set; one result is expected for the whole
            // call.
            var result = Assert.Single((JArray)await data.Post("OutboundInfoService/AutoStockup", new { shippingorderids = string.Join(",", orders), isWholeStockup = true }));
            // The result's error message is the assertion message if IS_OK is not Y.
            Assert.True((string)result["IS_OK"] == "Y", (string)result["ERROR_MSG"]);
            // Each order's lines, rows and header must match its own quantities, not the combined
            // ones.
            foreach (var (orderId, qty1, qty2) in new[] { (orders[0], 4m, 3m), (orders[1], 2m, 5m) })
            {
                Assert.Equal((qty1, qty2), (data.Line(orderId, 1, "STOCKUP_QTY"), data.Line(orderId, 2, "STOCKUP_QTY")));
                Assert.Equal(qty1 + qty2, StockData.Dec(InboundData.Scalar("SELECT SUM(STOCKUP_QTY) FROM shipping_stockup_detail WHERE SHIPPING_ORDER_ID = @orderId", new { orderId })));
                // Header total equals the sum of its two lines, and stock-up status is 30.
                Assert.Equal((qty1 + qty2, 30m), (data.Order(orderId, "TOTAL_STOCKUP_QTY"), data.Order(orderId, "STOCKUP_STATUS_SC")));
            }
        }

        /// <summary>
        /// A stock-up pick list asked for at pack level 3 over two owners' orders gives every line
        /// its own SKU's case unit and pack, per owner.
        /// </summary>
        [Fact]
        public async Task O6_the_stock_up_pick_list_of_two_owners_orders_gives_each_line_the_case_unit_of_its_own_sku()
        {
            // Two separate OutboundData runs, so each order's SKUs belong to a different owner
            // with its own pack.
            var owners = new[] { await OutboundData.Create(host), await OutboundData.Create(host) };
            var orders = new string[2];
            // Each owner gets the stock-up flow, stock, one order of 4 and 3, and a stock-up
            // without refusals.
            for (var i = 0; i < 2; i++)
            {
                await owners[i].StockupFlow();
                await owners[i].Stock(10);
                orders[i] = await owners[i].CreateOrder(4, 3);
                Assert.DoesNotContain((JArray)await owners[i].Post("OutboundInfoService/AutoStockup", new { shippingorderids = orders[i] }), r => (string)r["IS_OK"] == "N");
            }

            // Pack level 3 is the owners' case of 10: every line, of either owner, is given in cases.
            var lines = (JArray)await owners[0].Post("BaseInfoService/GetShippingStockupDetail", new { orderIds = orders, nextLoc = "", packLevel = "3", pickLoc = "", skuid = "", locUsages = new string[0] });
            // Two orders of two SKUs each give 4 lines.
            Assert.Equal(4, lines.Count);
            // Create gave every pack level 3 as CS with 10 per case.
            Assert.All(lines, l => Assert.Equal(("CS", 10m), ((string)l["UOM_ID"], (decimal)l["PACK_QTY"])));
            // Lines sorted with the first owner's first; their pack ids must be each owner's own
            // pack.
            Assert.Equal(new[] { owners[0].Pack, owners[0].Pack, owners[1].Pack, owners[1].Pack }, lines.OrderBy(l => (string)l["OWNER_ID"] == owners[0].Owner ? 0 : 1).Select(l => (string)l["PACK_ID"]));
        }

        /// <summary>
        /// A paged stock-up line search filtered by order ids and by one customer returns a full
        /// page of that customer's lines.
        /// </summary>
        [Fact]
        public async Task O6_a_paged_search_of_stock_up_lines_for_one_customer_gives_a_full_page_of_that_customers_lines()
        {
            var data = await OutboundData.Create(host);
            await data.StockupFlow();
            // 20 of each SKU covers 4 + 3 for each of the two orders.
            await data.Stock(20);
            var customers = new[] { "CA" + data.Run, "CB" + data.Run };
            var orders = new System.Collections.Generic.List<string>();
            // One order per customer, each stocked up with no refusal.
            foreach (var customer in customers)
            {
                orders.Add(await data.CreateOrder(4, 3, customer));
                Assert.DoesNotContain((JArray)await data.Post("OutboundInfoService/AutoStockup", new { shippingorderids = orders.Last() }), r => (string)r["IS_OK"] == "N");
            }

            // A page of 2 of the customer whose order sorts last: its two lines, not the other order's page filtered away.
            var last = orders.Max(StringComparer.Ordinal);
            // Filters on both order ids (In) and on that customer, page size 2, sorted by order id
            // ascending.
            var lines = (JArray)await data.Post("BaseInfoService/SearchShippingStockupDetails", new
            {
                stockupparameters = new
                {
                    QueryModel = new { Items = new object[] { new { Field = "SHIPPING_ORDER_ID", Method = "In", Value = orders }, new { Field = "CUSTOMER_ID", Method = "Equal", Value = new[] { customers[orders.IndexOf(last)] } } } },
                    PageInfo = new { CurrentPage = 1, PageSize = 2, IsPaging = true, SortField = "SHIPPING_ORDER_ID", SortDirection = "ASC" }
                },
                useUserLisense = false,
                isSortByPKLogical = false
            });
            // A full page of 2 lines must come back, all of the chosen order and customer.
            Assert.Equal(2, lines.Count);
            Assert.All(lines, l => Assert.Equal((last, customers[orders.IndexOf(last)]), ((string)l["SHIPPING_ORDER_ID"], (string)l["CUSTOMER_ID"])));
        }

        /// <summary>
        /// Confirming a pick moves its units from Loc to the pick's target location; cancelling the
        /// pick puts them back as allocated stock.
        /// </summary>
        [Fact]
        public async Task O8_a_confirmed_pick_takes_the_stock_to_its_pick_location_and_a_cancelled_pick_puts_it_back()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var orderId = await data.AllocatedOrder(4);
            // One line of 4, so one pick.
            var pick = Assert.Single(data.Picks(orderId));
            var toLoc = (string)InboundData.Scalar("SELECT TO_LOC FROM shipping_pick_detail WHERE PICK_ID = @pick", new { pick });

            // After the confirm: header 30, line picked 4, 10 - 4 = 6 on hand at Loc with no
            // allocation, and 4 picked at the target.
            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("ShippingPickService/ConfirmPick", new { pickIds = new[] { pick } }))["IS_OK"]);
            Assert.Equal(30, await Status(data, orderId));
            Assert.Equal(4m, data.Order(orderId, "PICKED_QTY", line: true));
            Assert.Equal(6m, StockData.Dec(data.StockLine(data.Loc)["INV_QTY"]));
            Assert.Equal(0m, StockData.Dec(data.StockLine(data.Loc)["ALLOCATED_QTY"]));
            Assert.Equal(4m, StockData.Dec(data.StockLine(toLoc)["PICKED_QTY"]));

            // CancelPick takes the order id as a string and answers one result.
            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("OutboundInfoService/CancelPick", new { shippingorderids = orderId }))["IS_OK"]);
            // The order goes back to 20 with the line allocated again for 4.
            Assert.Equal(20, await Status(data, orderId));
            Assert.Equal(0m, data.Order(orderId, "PICKED_QTY", line: true));
            Assert.Equal(4m, data.Order(orderId, "ALLOCATED_QTY", line: true));
            // Stock at Loc is whole again (10) and holds the 4 as allocation, and nothing is left
            // on hand at the target.
            Assert.Equal(10m, StockData.Dec(data.StockLine(data.Loc)["INV_QTY"]));
            Assert.Equal(4m, StockData.Dec(data.StockLine(data.Loc)["ALLOCATED_QTY"]));
            Assert.Equal(0m, StockData.Dec(data.StockLine(toLoc)?["INV_QTY"]));
        }

        /// <summary>
        /// A batch pick of both pick ids picks both lines and the whole order.
        /// </summary>
        [Fact]
        public async Task O8_a_batch_pick_of_two_lines_in_the_new_status_update_picks_both_and_the_order_is_picked()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var orderId = await data.AllocatedOrder(4, 6);
            var picks = data.Picks(orderId);
            var toLoc = (string)InboundData.Scalar("SELECT TO_LOC FROM shipping_pick_detail WHERE PICK_ID = @pick", new { pick = picks[0] });

            // The answer of the batch call is not checked; only its effects are.
            await data.Post("ShippingPickService/BatchPickedPickIds", new { pickIds = picks });

            Assert.Equal(30, await Status(data, orderId));
            // Header total 4 + 6 = 10, and header and both lines at 30.
            Assert.Equal(10m, data.Order(orderId, "TOTAL_PICKED_QTY"));
            var lines = InboundData.Rows("SELECT ORDER_STATUS_SC, PICKED_QTY FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @orderId ORDER BY LINE_ID", new { orderId });
            Assert.Equal(new[] { (30, 4m), (30, 6m) }, lines.Select(l => (Convert.ToInt32(l["ORDER_STATUS_SC"]), StockData.Dec(l["PICKED_QTY"]))));
            // Each SKU's picked units sit at the target of the first pick.
            Assert.Equal(4m, StockData.Dec(data.StockLine(toLoc)["PICKED_QTY"]));
            Assert.Equal(6m, StockData.Dec(data.StockLine2(toLoc)["PICKED_QTY"]));
        }

        /// <summary>
        /// ManualPick by SKU picks only that SKU's allocated line; the second call completes the
        /// order.
        /// </summary>
        [Fact]
        public async Task O8_manual_pick_of_each_sku_of_an_order_picks_its_allocated_line_and_then_the_order()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var orderId = await data.AllocatedOrder(1, 2);
            // Any of the order's picks gives the target location both SKUs are checked at.
            var toLoc = (string)InboundData.Scalar("SELECT TO_LOC FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @orderId LIMIT 1", new { orderId });

            // The other line keeps the order part picked, its pick step in progress.
            await data.Post("PickAppService/ManualPick", new { shippingOrderId = orderId, skuId = data.Sku });
            Assert.Equal((1m, 0m), (data.Line(orderId, 1, "PICKED_QTY"), data.Line(orderId, 2, "PICKED_QTY")));
            // Part picked: header 25, pick step 20.
            Assert.Equal((25, 20), (await Status(data, orderId), data.Step(orderId, 30)));
            // The second SKU completes the pick: header 30, step 30.
            await data.Post("PickAppService/ManualPick", new { shippingOrderId = orderId, skuId = data.Sku2 });
            Assert.Equal(2m, data.Line(orderId, 2, "PICKED_QTY"));
            Assert.Equal((30, 30), (await Status(data, orderId), data.Step(orderId, 30)));
            Assert.Equal((1m, 2m), (StockData.Dec(data.StockLine(toLoc)["PICKED_QTY"]), StockData.Dec(data.StockLine2(toLoc)["PICKED_QTY"])));
            // The second SKU's allocation at Loc is cleared by its pick.
            Assert.Equal(0m, StockData.Dec(data.StockLine2(data.Loc)["ALLOCATED_QTY"]));
        }

        /// <summary>
        /// An RF wave pallet pick picks both allocated lines, and a cancel by pick ids returning 2
        /// of pick 0 and all of pick 1 puts those units back as free stock.
        /// </summary>
        [Fact]
        public async Task O8_an_rf_wave_pallet_pick_picks_both_lines_and_a_cancel_by_pick_ids_gives_back_their_picks_and_allocation()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var orderId = await data.AllocatedOrder(4, 5);
            var picks = data.Picks(orderId);
            var toLoc = (string)InboundData.Scalar("SELECT TO_LOC FROM shipping_pick_detail WHERE PICK_ID = @pick", new { pick = picks[0] });
            // Renders each line as status, allocated and picked, joined with semicolons, such as
            // "30 0 4;30 0 5".
            string Lines() => string.Join(";", InboundData.Rows("SELECT ORDER_STATUS_SC, ALLOCATED_QTY, PICKED_QTY FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @orderId ORDER BY LINE_ID", new { orderId })
                .Select(l => $"{l["ORDER_STATUS_SC"]} {StockData.Dec(l["ALLOCATED_QTY"]):0} {StockData.Dec(l["PICKED_QTY"]):0}"));

            // EXEC_RESULT Y marks success; suppPickQty is 0.
            Assert.Equal("Y", (string)(await data.Post("BaseInfoService/WavePickByToLpn", new { orderids = new[] { orderId }, suppPickQty = 0m }))["EXEC_RESULT"]);
            // Both lines picked in full, nothing left allocated.
            Assert.Equal("30 0 4;30 0 5", Lines());
            // Header and step 30, total allocated 0, total picked 4 + 5 = 9.
            Assert.Equal((30, 30, 0m, 9m), (await Status(data, orderId), data.Step(orderId, 30), data.Order(orderId, "TOTAL_ALLOCATED_QTY"), data.Order(orderId, "TOTAL_PICKED_QTY")));
            Assert.Equal((4m, 5m), (StockData.Dec(data.StockLine(toLoc)["PICKED_QTY"]), StockData.Dec(data.StockLine2(toLoc)["PICKED_QTY"])));

            // 2 of line 1's pick and all of line 2's go back to stock, picked and allocated.
            await data.Post("ShippingPickService/CancelPickByIds", new { orderid = orderId, datas = new[] { new { PICK_ID = picks[0], PICKED_QTY = 2m }, new { PICK_ID = picks[1], PICKED_QTY = 5m } } });
            Assert.Equal("25 0 2;10 0 0", Lines());
            // Header 25, nothing allocated and 2 picked.
            Assert.Equal((25, 0m, 2m), (await Status(data, orderId), data.Order(orderId, "TOTAL_ALLOCATED_QTY"), data.Order(orderId, "TOTAL_PICKED_QTY")));
            // First SKU: 10 - 4 + 2 = 8 on hand at Loc; second SKU: back to 10; neither holds an
            // allocation, since the returned units are not allocated again.
            Assert.Equal((8m, 0m, 10m, 0m), (StockData.Dec(data.StockLine(data.Loc)["INV_QTY"]), StockData.Dec(data.StockLine(data.Loc)["ALLOCATED_QTY"]),
                StockData.Dec(data.StockLine2(data.Loc)["INV_QTY"]), StockData.Dec(data.StockLine2(data.Loc)["ALLOCATED_QTY"])));
        }

        /// <summary>
        /// A container pick of an order's two lines moves both SKUs' stock to the pick target and
        /// picks the order.
        /// </summary>
        [Fact]
        public async Task O8_a_container_pick_of_an_orders_two_lines_moves_the_stock_of_both_to_the_pick_target()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var customer = "CU" + data.Run;
            await data.Exec("INSERT INTO customer (CUSTOMER_ID, CUSTOMER_NAME, PALLET_VOLUME_LIMIT, PALLET_WEIGHT_LIMIT) VALUES (@c, @c, 0, 0)", ("@c", customer));
            // Container status codes, registered through the HTTP client.
            await InboundData.SysCodes(host.Client, "ShippingContainerStatus", 10, 25, 30, 40, 50, 60);
            var orderId = await data.AllocatedOrder(4, 5, customer);
            // The first pick's target location; both SKUs are checked there.
            var toLoc = (string)InboundData.Scalar("SELECT TO_LOC FROM shipping_pick_detail WHERE PICK_ID = @pick", new { pick = data.Picks(orderId)[0] });

            // Searches by order id and binds to container C plus Run; the save part is empty.
            var picked = await data.Post("BaseInfoService/PickBindingContainer", new { pickSearchDto = new { SHIPPING_ORDER_ID = orderId, SHIPPING_CONTAINER_ID = "C" + data.Run }, pickSaveDto = new { } });

            // EXEC_RESULT Y marks success.
            Assert.Equal("Y", (string)picked["EXEC_RESULT"]);
            // 4 and 5 picked at the target, nothing left allocated at Loc, header 30 with 9
            // picked.
            Assert.Equal((4m, 5m), (StockData.Dec(data.StockLine(toLoc)["PICKED_QTY"]), StockData.Dec(data.StockLine2(toLoc)["PICKED_QTY"])));
            Assert.Equal((0m, 0m), (StockData.Dec(data.StockLine(data.Loc)["ALLOCATED_QTY"]), StockData.Dec(data.StockLine2(data.Loc)["ALLOCATED_QTY"])));
            Assert.Equal((30, 9m), (await Status(data, orderId), data.Order(orderId, "TOTAL_PICKED_QTY")));
        }

        /// <summary>
        /// A container pick for 1 unit of the first SKU of a customer picks and binds the order
        /// whose allocation that covers, and leaves the other order allocated.
        /// </summary>
        [Fact]
        public async Task O8_a_container_pick_of_a_quantity_the_first_of_two_orders_covers_picks_and_binds_it_and_leaves_the_other_allocated()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var customer = "CU" + data.Run;
            await data.Exec("INSERT INTO customer (CUSTOMER_ID, CUSTOMER_NAME, PALLET_VOLUME_LIMIT, PALLET_WEIGHT_LIMIT) VALUES (@c, @c, 0, 0)", ("@c", customer));
            await InboundData.SysCodes(host.Client, "ShippingContainerStatus", 10, 25, 30, 40, 50, 60);
            // The first order allocates 4 and 5; the second 1 and 1; both for the customer.
            var other = await data.AllocatedOrder(4, 5, customer);
            var orderId = await data.AllocatedOrder(1, 1, customer);

            // The smaller allocation comes first: 1 of the SKU is the second order's line 1 alone.
            var picked = await data.Post("BaseInfoService/PickBindingContainer", new { pickSearchDto = new { SKU_ID = data.Sku, CUSTOMER_ID = customer, PICKED_QTY = 1m, SHIPPING_CONTAINER_ID = "C" + data.Run }, pickSaveDto = new { } });

            Assert.Equal("Y", (string)picked["EXEC_RESULT"]);
            Assert.Equal((1m, 0m, 0m), (data.Line(orderId, 1, "PICKED_QTY"), data.Line(orderId, 1, "ALLOCATED_QTY"), data.Line(orderId, 2, "PICKED_QTY")));
            // One unit of the second order is recorded on the container.
            Assert.Equal(1m, Convert.ToDecimal(await data.Scalar("SELECT SUM(SCONTAINER_QTY) FROM shipping_container_detail WHERE SHIPPING_CONTAINER_ID = @c AND SHIPPING_ORDER_ID = @id", ("@c", "C" + data.Run), ("@id", orderId))));
            // The first order is unchanged: status 20, 4 + 5 = 9 allocated, nothing picked.
            Assert.Equal((20, 9m, 0m), (await Status(data, other), data.Order(other, "TOTAL_ALLOCATED_QTY"), data.Order(other, "TOTAL_PICKED_QTY")));
        }

        /// <summary>
        /// An order assigned, queued and launched at a pick-and-sow workstation is sown line by
        /// line into the container of its grid port; another workstation may not sow it, and a
        /// second order waits in the queue.
        /// </summary>
        [Fact]
        public async Task O9_the_two_lines_picked_at_a_workstation_are_sown_into_the_container_of_their_grid_port()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var customer = "CU" + data.Run;
            await data.Exec("INSERT INTO customer (CUSTOMER_ID, CUSTOMER_NAME, PALLET_VOLUME_LIMIT, PALLET_WEIGHT_LIMIT) VALUES (@c, @c, 0, 0)", ("@c", customer));
            // Lines of 4 and 6 for the customer.
            var orderId = await data.AllocatedOrder(4, 6, customer);
            // The workstation, its assignment rule for the owner's orders and the container setup;
            // answers the rule id.
            var rule = await data.PickAndSowWorkbench();
            // Assignment puts the owner's order on the workstation; enqueue queues it there, launch starts its picking.
            string Udf20(string id) => (string)InboundData.Scalar("SELECT SO_UDF20 FROM shipping_udf WHERE SHIPPING_ORDER_ID = @id", new { id });
            // Options sent with each workbench call: the status field and at most one order
            // processed at a time.
            var options = new { StatusField = "SO_UDF20", MaxProcessingOrderQty = 1 };
            // Runs the three workbench calls in the order they build on each other: assign by
            // rule, enqueue on the workbench, launch.
            async Task AssignEnqueueLaunch()
            {
                await data.Post("AssignWorkbenchProcessorAppService/Assign", new { ruleId = rule });
                await data.Post("PickAndSowingWorkbenchAppService/Enqueue", new { workbench = data.Workbench, options });
                await data.Post("PickAndSowingWorkbenchAppService/Launch", new { workbench = data.Workbench, options });
            }
            await AssignEnqueueLaunch();
            // The order is assigned to the workbench and its status field reads "12".
            Assert.Equal(data.Workbench, InboundData.Scalar("SELECT WORKBENCH FROM shipping_order WHERE SHIPPING_ORDER_ID = @orderId", new { orderId }));
            Assert.Equal("12", Udf20(orderId));
            // A second order is queued (Enqueue's 10) but not launched: the workstation picks one order at a time.
            var second = await data.AllocatedOrder(1, 1, customer);
            await AssignEnqueueLaunch();
            // Assigned to the same workbench, but its status field stays at the queued "10" since
            // MaxProcessingOrderQty is 1.
            Assert.Equal((data.Workbench, "10"), ((string)InboundData.Scalar("SELECT WORKBENCH FROM shipping_order WHERE SHIPPING_ORDER_ID = @second", new { second }), Udf20(second)));
            // Builds a sow request for the first order: the given SKU and quantity picked from Loc
            // into container C plus Run at port G plus Run, sent from the given workbench or by
            // default this one.
            object Sow(string sku, decimal qty, string workbench = null) => new
            {
                workbench = workbench ?? data.Workbench,
                orderId,
                pickInfo = new { OwnerId = data.Owner, SkuId = sku, LocId = data.Loc, Sowings = new[] { new { GridPortId = "G" + data.Run, ContainerLpnNo = "C" + data.Run, PortSowingInfos = new[] { new { ShippingOrderId = orderId, PickedQty = qty } } } } },
                cancelInfos = new object[0],
                options
            };

            // Another workstation may not sow the order.
            await data.Post("EquipmentManagementService/AddOrUpdateEuqipment", new { esquipmentManagementEditDTO = new { EQUIPMENT_CODE = "X" + data.Workbench, EQUIPMENT_TYPE = "100", MODULE = "拣货播种" } });
            // Sowing this order from it fails; the error names the other workbench.
            var (ok, error) = await data.Try("PickAndSowingWorkbenchAppService/PickAndSowing", Sow(data.Sku, 4, "X" + data.Workbench));
            Assert.False(ok);
            Assert.Contains("X" + data.Workbench, (string)error["error"]);

            // 4 of the first SKU and 6 of the second, which complete the order's lines.
            await data.Post("PickAndSowingWorkbenchAppService/PickAndSowing", Sow(data.Sku, 4));
            await data.Post("PickAndSowingWorkbenchAppService/PickAndSowing", Sow(data.Sku2, 6));

            // Header and both lines picked at 30 with their full quantities.
            Assert.Equal(30, await Status(data, orderId));
            var lines = InboundData.Rows("SELECT ORDER_STATUS_SC, PICKED_QTY FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @orderId ORDER BY LINE_ID", new { orderId });
            Assert.Equal(new[] { (30, 4m), (30, 6m) }, lines.Select(l => (Convert.ToInt32(l["ORDER_STATUS_SC"]), StockData.Dec(l["PICKED_QTY"]))));
            // The container is found by order id in SCONTAINER_UDF20 and port id in
            // SCONTAINER_UDF19; exactly one is expected.
            var container = Assert.Single(InboundData.Rows("SELECT SHIPPING_CONTAINER_ID, STATUS, CUSTOMER_ID, LPN_NO FROM shipping_container WHERE SCONTAINER_UDF20 = @orderId AND SCONTAINER_UDF19 = @port", new { orderId, port = "G" + data.Run }));
            // Status 25, the order's customer and the LPN number sent with the sowing.
            Assert.Equal(25, Convert.ToInt32(container["STATUS"]));
            Assert.Equal(customer, container["CUSTOMER_ID"]);
            Assert.Equal("C" + data.Run, container["LPN_NO"]);
            // The container holds both SKUs with their sown quantities, 4 and 6.
            var sown = InboundData.Rows("SELECT SKU_ID, SCONTAINER_QTY FROM shipping_container_detail WHERE SHIPPING_CONTAINER_ID = @id ORDER BY SKU_ID", new { id = container["SHIPPING_CONTAINER_ID"] });
            Assert.Equal(new[] { (data.Sku, 4m), (data.Sku2, 6m) }, sown.Select(d => ((string)d["SKU_ID"], StockData.Dec(d["SCONTAINER_QTY"]))));
        }

        [Fact]
        public async Task O10_the_scanned_picks_of_two_lines_are_reviewed_into_cartons_and_shipped_when_their_review_closes()
        {
            var data = await OutboundData.Create(host);
            // ReviewFlow adds step 40 and the packing number rules before the order is created.
            await data.ReviewFlow();
            await data.Stock(10);
            var (orderId, picks) = await data.PickedOrder(1, 2);
            // The barcode of another SKU is refused on a pick.
            var (wrong, refusal) = await data.Try("ReviewService/SaveOrderSkuReview", new { pickID = picks[0], cartonType = "", skuBarcode = data.Sku2, weightQty = 0m });
            Assert.False(wrong);
            Assert.Contains("ReviewService_000062", (string)refusal["error"]);

            // Each scan reviews one unit of its pick into a carton of the order's packing list and answers the empty
            // message on success; nothing ships before the review closes.
            foreach (var (pick, sku) in new[] { (picks[0], data.Sku), (picks[1], data.Sku2) })
                Assert.Equal("", (string)await data.Post("ReviewService/SaveOrderSkuReview", new { pickID = pick, cartonType = "", skuBarcode = sku, weightQty = 0m }));
            Assert.Equal(0m, data.Order(orderId, "TOTAL_SHIPPED_QTY"));
            // A scan over the reviewed pick is refused, and the review's rollback holds: nothing of it is stored.
            Assert.Contains("ReviewService_000039", (string)await data.Post("ReviewService/SaveOrderSkuReview", new { pickID = picks[0], cartonType = "", skuBarcode = data.Sku, weightQty = 0m }));
            Assert.Equal((1m, 2m), (data.Line(orderId, 1, "REVIEWED_QTY"), data.Order(orderId, "TOTAL_REVIEWED_QTY")));
            // Scanning the last unit of pick 1 completes the review.
            Assert.Equal("", (string)await data.Post("ReviewService/SaveOrderSkuReview", new { pickID = picks[1], cartonType = "", skuBarcode = data.Sku2, weightQty = 0m }));
            // Three scans were taken, and the packing list counts 3 cartons holding 3 units.
            Assert.Equal(3m, StockData.Dec(InboundData.Scalar("SELECT TOTAL_CARTON_COUNT FROM shipping_packing WHERE SHIPPING_ORDER_ID = @orderId", new { orderId })));
            Assert.Equal(1m, data.Line(orderId, 1, "REVIEWED_QTY"));
            Assert.Equal(2m, data.Line(orderId, 2, "REVIEWED_QTY"));
            // Pick 1 records both its units reviewed.
            Assert.Equal(2m, StockData.Dec(InboundData.Scalar("SELECT REVIEWED_QTY FROM shipping_pick_detail WHERE PICK_ID = @pick", new { pick = picks[1] })));
            Assert.Equal(3m, StockData.Dec(InboundData.Scalar("SELECT SUM(CARTON_QTY) FROM shipping_packing_detail WHERE SHIPPING_ORDER_ID = @orderId", new { orderId })));
            Assert.Equal(30, data.Step(orderId, 40));
            Assert.Equal(2m, data.Line(orderId, 2, "SHIPPED_QTY"));

            // The order's review step is done: a further scan is refused.
            var (ok, error) = await data.Try("ReviewService/SaveOrderSkuReview", new { pickID = picks[1], cartonType = "", skuBarcode = data.Sku2, weightQty = 0m });
            Assert.False(ok);
            Assert.Contains("Outbound_000234", (string)error["error"]);
            Assert.Equal(2m, data.Line(orderId, 2, "REVIEWED_QTY"));
        }

        /// <summary>
        /// Ships a picked order in a batch that also holds a cancelled order, then cancels the
        /// shipping and expects the picks back at the target location.
        /// </summary>
        [Fact]
        public async Task O14_a_picked_order_of_two_lines_is_shipped_in_a_batch_and_its_cancel_puts_the_picks_back()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var (orderId, picks) = await data.PickedOrder(2, 3);
            var toLoc = (string)InboundData.Scalar("SELECT TO_LOC FROM shipping_pick_detail WHERE PICK_ID = @pick", new { pick = picks[0] });
            // A cancelled order in the batch is left out.
            var cancelledId = await data.CreateOrder(1, 1);
            await data.Exec("UPDATE shipping_order SET ORDER_STATUS_SC = 160 WHERE SHIPPING_ORDER_ID = @id", ("@id", cancelledId));

            // Only one result comes back, for the picked order.
            var shipped = Assert.Single((JArray)await data.Post("ShippingAppService/BatchShipping", new { ids = new[] { orderId, cancelledId } }));
            Assert.Equal("Y", (string)shipped["IS_OK"]);
            Assert.Equal(orderId, (string)shipped["ShippingOrderId"]);
            Assert.Equal(60, await Status(data, orderId));
            Assert.Equal(2m, data.Line(orderId, 1, "SHIPPED_QTY"));
            Assert.Equal(3m, data.Line(orderId, 2, "SHIPPED_QTY"));
            Assert.Equal(0m, data.Line(orderId, 2, "PICKED_QTY"));
            Assert.Equal(5m, data.Order(orderId, "TOTAL_SHIPPED_QTY"));
            // The shipping history records 2 + 3 = 5.
            Assert.Equal(5m, StockData.Dec(InboundData.Scalar("SELECT SUM(SHIPPED_QTY) FROM shipping_detail_history WHERE SHIPPING_ORDER_ID = @orderId", new { orderId })));
            // Nothing is left on hand at the target; Loc still holds 10 - 2 = 8 and 10 - 3 = 7.
            Assert.Equal(0m, StockData.Dec(data.StockLine(toLoc)?["INV_QTY"]));
            Assert.Equal(0m, StockData.Dec(data.StockLine2(toLoc)?["INV_QTY"]));
            Assert.Equal(8m, StockData.Dec(data.StockLine(data.Loc)["INV_QTY"]));
            Assert.Equal(7m, StockData.Dec(data.StockLine2(data.Loc)["INV_QTY"]));

            // Cancelling the shipping takes the order back to 30.
            Assert.Contains((JArray)await data.Post("ShippingAppService/CancelShippingAsPossible", new { shippingOrderId = orderId }), r => (string)r["IS_OK"] == "Y");
            Assert.Equal(30, await Status(data, orderId));
            Assert.Equal(0m, data.Line(orderId, 1, "SHIPPED_QTY"));
            Assert.Equal(3m, data.Line(orderId, 2, "PICKED_QTY"));
            Assert.Equal(0m, data.Order(orderId, "TOTAL_SHIPPED_QTY"));
            Assert.Equal(2m, StockData.Dec(data.StockLine(toLoc)["PICKED_QTY"]));
            Assert.Equal(3m, StockData.Dec(data.StockLine2(toLoc)["PICKED_QTY"]));
        }

        /// <summary>
        /// Saving equipment details for two orders and an unknown one answers one result per order
        /// and stores one detail line on each known order.
        /// </summary>
        [Fact]
        public async Task O14_equipment_details_of_two_orders_are_saved_each_on_its_order_and_answered_with_one_result_an_order()
        {
            var data = await OutboundData.Create(host);
            // The third id is never created, so it names no order.
            var (first, second, unknown) = (await data.CreateOrder(1), await data.CreateOrder(2), "SO" + data.Run);

            // Three details, one per order, each with its own equipment number.
            var results = (JArray)await data.Post("ShippingAppService/BatchSaveShippingEquipmentDetails", new
            {
                shippingEquipmentDetails = new[] { (first, "EQ1"), (second, "EQ2"), (unknown, "EQ3") }.Select(e => new { SHIPPING_ORDER_ID = e.Item1, EQUIPMENT_NO = e.Item2 + data.Run, DRIVER_NAME = "driver" })
            });
            // Results in input order: Y for both orders, N for the unknown one.
            Assert.Equal(new[] { first + "|Y", second + "|Y", unknown + "|N" }, results.Select(r => (string)r["DATA_ID"] + "|" + (string)r["IS_OK"]));
            Assert.Equal(new[] { first + "|EQ1" + data.Run + "|1", second + "|EQ2" + data.Run + "|1" },
                InboundData.Rows("SELECT SHIPPING_ORDER_ID, EQUIPMENT_NO, LINE_ID FROM shipping_equipment_detail WHERE SHIPPING_ORDER_ID IN (@first, @second, @unknown) ORDER BY EQUIPMENT_NO", new { first, second, unknown })
                    .Select(r => r["SHIPPING_ORDER_ID"] + "|" + r["EQUIPMENT_NO"] + "|" + StockData.Dec(r["LINE_ID"]).ToString("0")));
        }

        /// <summary>
        /// A packed waybill is scanned onto a handover order of its carrier once, refused on a
        /// second scan, and the handover confirm completes the order's handover step.
        /// </summary>
        [Fact]
        public async Task O15_a_packed_waybill_is_scanned_onto_a_handover_order_of_its_carrier_and_handed_over()
        {
            var data = await OutboundData.Create(host);
            // HandoverFlow adds step 52, a carrier that takes handover orders, and the handover
            // number rule.
            await data.HandoverFlow();
            await data.Stock(10);
            var orderId = await data.AllocatedOrder(4);
            // Picks the allocated 4 before the packing.
            await data.Post("ShippingPickService/ConfirmPick", new { pickIds = data.Picks(orderId) });
            // The order's carrier is set by SQL so the waybill matches the handover order's
            // carrier.
            await data.Exec("UPDATE shipping_trade_partner SET CARRIER_ID = @c WHERE SHIPPING_ORDER_ID = @id", ("@c", data.Carrier), ("@id", orderId));
            var waybill = "WB" + data.Run;
            // One carton carrying the waybill and the 4 units.
            await data.Post("ShippingPackingService/AddPacking", new
            {
                SHIPPING_PACKING_ID = "PL" + data.Run,
                SHIPPING_ORDER_ID = orderId,
                packingdetail = new[] { new { CARTON_NO = "CN" + data.Run, WAYBILL_NO = waybill, SHIPPING_ORDER_ID = orderId, packingdetaillist = new[] { new { SHIPPING_ORDER_ID = orderId, CARTON_NO = "CN" + data.Run, SKU_ID = data.Sku, PACKING_QTY = 4m } } } }
            });
            // AddHandoverOrder answers the new handover id, created in status 10 for this carrier.
            var handoverId = (string)await data.Post("HandoverOrderService/AddHandoverOrder", new { CARRIER_ID = data.Carrier, HANDOVER_STATUS = "10" });

            // The scan adds a detail row naming the order under the waybill.
            Assert.Equal("Y", (string)(await data.Post("HandoverOrderService/ExecuteScanHandover", new { handoverId, waybillNo = waybill, caseNo = "" }))["IS_OK"]);
            Assert.Equal(orderId, InboundData.Scalar("SELECT SHIPPING_ORDER_ID FROM handover_order_detail WHERE HANDOVER_ID = @handoverId AND WAYBILL_NO = @waybill", new { handoverId, waybill }));
            // A second scan of the same waybill fails; the error names the waybill.
            var (ok, error) = await data.Try("HandoverOrderService/ExecuteScanHandover", new { handoverId, waybillNo = waybill, caseNo = "" });
            Assert.False(ok);
            Assert.Contains(waybill, (string)error["error"]);

            // Confirming by waybill puts the handover in 50, the order header in 52 and step 52
            // done.
            Assert.Equal("Y", (string)(await data.Post("HandoverOrderService/HandoverConfirm", new { handoverId, HandoverType = "WaybillNo" }))["IS_OK"]);
            Assert.Equal("50", InboundData.Scalar("SELECT HANDOVER_STATUS FROM handover_order WHERE HANDOVER_ID = @handoverId", new { handoverId }));
            Assert.Equal(52, await Status(data, orderId));
            Assert.Equal(30, Convert.ToInt32(InboundData.Scalar("SELECT PROCESS_STATUS FROM shipping_process_list WHERE ORDER_ID = @orderId AND EXECUTE_OPSTEP_SC = 52", new { orderId })));
        }

        /// <summary>
        /// Signing a shipped two-line order creates one sign detail per shipping history line; the
        /// order sign then rewrites the details from the shipped quantities and signs each history
        /// line, and a second sign is refused.
        /// </summary>
        [Fact]
        public async Task O15_the_two_shipped_lines_of_an_order_are_signed_for_each_in_a_sign_detail_of_its_own_and_the_order_sign_signs_their_history()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var (orderId, _) = await data.PickedOrder(2, 3);
            // Ships both lines (2 and 3) so each gets a history row.
            await data.Post("ShippingAppService/BatchShipping", new { ids = new[] { orderId } });
            // History rows sorted by order line, so their order matches the lines.
            var histories = InboundData.Rows("SELECT SHIPPING_HISTORY_ID, SHIPPED_QTY FROM shipping_detail_history WHERE SHIPPING_ORDER_ID = @orderId ORDER BY ORDER_LINE_ID", new { orderId });

            // One sign detail per history row, signing its shipped quantity.
            foreach (var history in histories)
                await data.Post("ShippingSignService/CreateDetail", new { SHIPPING_ORDER_ID = orderId, SHIPPING_HISTORY_ID = history["SHIPPING_HISTORY_ID"], SIGN_NUM = "N" + data.Run, SIGN_QTY = history["SHIPPED_QTY"] });
            var signs = InboundData.Rows("SELECT s.SIGN_QTY, s.CREATED_BY FROM shipping_sign_detail s JOIN shipping_detail_history h ON h.SHIPPING_HISTORY_ID = s.SHIPPING_HISTORY_ID WHERE s.SHIPPING_ORDER_ID = @orderId ORDER BY h.ORDER_LINE_ID", new { orderId });
            // Details joined to their history and sorted by line: 2 and 3, created by admin.
            Assert.Equal(new[] { (2m, "admin"), (3m, "admin") }, signs.Select(r => (StockData.Dec(r["SIGN_QTY"]), (string)r["CREATED_BY"])));
            // A detail without SHIPPING_HISTORY_ID is refused; the error names that field.
            var (ok, error) = await data.Try("ShippingSignService/CreateDetail", new { SHIPPING_ORDER_ID = orderId, SIGN_QTY = 1m });
            Assert.False(ok);
            Assert.Contains("SHIPPING_HISTORY_ID", (string)error["error"]);

            // The order sign replaces the details by one a line of its shipped quantity and signs the lines' history.
            await data.Post("ShippingSignAppService/Sign", new { orderId });
            // The details still read 2 and 3 per line.
            Assert.Equal(new[] { 2m, 3m }, InboundData.Rows("SELECT s.SIGN_QTY FROM shipping_sign_detail s JOIN shipping_detail_history h ON h.SHIPPING_HISTORY_ID = s.SHIPPING_HISTORY_ID WHERE s.SHIPPING_ORDER_ID = @orderId ORDER BY h.ORDER_LINE_ID", new { orderId }).Select(r => StockData.Dec(r["SIGN_QTY"])));
            var signed = InboundData.Rows("SELECT SIGN_QTY, SIGN_STATUS, SIGNER, SIGN_DATE FROM shipping_detail_history WHERE SHIPPING_ORDER_ID = @orderId ORDER BY ORDER_LINE_ID", new { orderId });
            // Each history line: signed quantity equal to shipped, sign status 20, signer admin
            // and a sign date.
            Assert.Equal(new[] { (2m, 20, "admin", true), (3m, 20, "admin", true) }, signed.Select(r => (StockData.Dec(r["SIGN_QTY"]), Convert.ToInt32(r["SIGN_STATUS"]), (string)r["SIGNER"], r["SIGN_DATE"] != null)));
            // The header's sign total is 2 + 3 = 5.
            Assert.Equal(5m, data.Order(orderId, "TOTAL_SIGN_QTY"));
            (ok, error) = await data.Try("ShippingSignAppService/Sign", new { orderId });
            Assert.False(ok);
            Assert.Contains(orderId, (string)error["error"]);
        }

        [Fact]
        public async Task O15_the_two_reviewed_cartons_of_an_order_are_palletized_on_a_hand_label_in_lines_1_and_2_and_handed_over()
        {
            var data = await OutboundData.Create(host);
            // ReviewFlow so that each scan below packs into a carton.
            await data.ReviewFlow();
            await data.Stock(10);
            var (orderId, picks) = await data.PickedOrder(1, 1);
            // One scan per pick reviews the single unit of each line into its own carton.
            foreach (var (pick, sku) in new[] { (picks[0], data.Sku), (picks[1], data.Sku2) })
                await data.Post("ReviewService/SaveOrderSkuReview", new { pickID = pick, cartonType = "", skuBarcode = sku, weightQty = 0m });
            // The two cartons sorted by number; the first is used to create the label.
            var cartons = InboundData.Rows("SELECT CARTON_NO FROM shipping_packing_detail WHERE SHIPPING_ORDER_ID = @orderId ORDER BY CARTON_NO", new { orderId }).Select(r => (string)r["CARTON_NO"]).ToArray();
            // Label ids and label status codes must exist before the label is created.
            InboundData.NumberRule("HANDLABEL_ORDER", "HL");
            foreach (var code in new[] { 10, 20, 30, 40, 50, 150 })
                await data.Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "HandLabelStatus", SYS_CODE = code.ToString(), SEQ_NO = code, IS_ACTIVE = "Y" });

            // The label is made on the first carton and palletized before its print, as its options allow.
            object Options() => new { method = "SetOptions", args = new { options = new { IsAllowCodeTrayWithoutPrint = true } } };
            // Creates the label from the first carton with an empty id; the answer is the new
            // label id.
            var label = (string)await data.Post("HandLabelOrderService", new[] { Options(), new { method = "Create", args = (object)new { handLabelOrderId = "", request = new { CARTON_NO = cartons[0] } } } });
            // Palletizes the first carton with the options set in the same body.
            await data.Post("HandLabelOrderService", new[] { Options(), new { method = "PackageCodeTray", args = (object)new { requestDto = new { HANDLABEL_ID = label, CARTON_NO = cartons[0] } } } });
            // Palletizes the second carton with a plain call, without the options.
            await data.Post("HandLabelOrderService/PackageCodeTray", new { requestDto = new { HANDLABEL_ID = label, CARTON_NO = cartons[1] } });
            // Completes the palletizing, then the handover.
            await data.Post("HandLabelOrderService/CodeTrayComplete", new { handLabelId = label });
            await data.Post("HandLabelOrderService/HandoverComplete", new { handLabelId = label });

            var lines = InboundData.Rows("SELECT CARTON_NO, LINE_ID FROM handlabel_order_detail WHERE HANDLABEL_ID = @label ORDER BY LINE_ID", new { label });
            Assert.Equal(new[] { (cartons[0], 1m), (cartons[1], 2m) }, lines.Select(r => ((string)r["CARTON_NO"], StockData.Dec(r["LINE_ID"]))));
            // Status 50, with an end date on its status history row.
            Assert.Equal("50", InboundData.Scalar("SELECT HANDLABEL_STATUS FROM handlabel_order WHERE HANDLABEL_ID = @label", new { label }));
            Assert.NotNull(InboundData.Scalar("SELECT EXECUTE_E_DATE FROM handlabel_order_status WHERE ORDER_ID = @label AND STATUS = 50", new { label }));
            // A second HandoverComplete fails with Outbound_000019.
            var (ok, error) = await data.Try("HandLabelOrderService/HandoverComplete", new { handLabelId = label });
            Assert.False(ok);
            Assert.Contains("Outbound_000019", (string)error["error"]);
        }

        /// <summary>
        /// Serials scanned on two picks move to shipped with the order and leave stock; cancelling
        /// one serial's shipping puts it, and one unit, back.
        /// </summary>
        [Fact]
        public async Task O16_the_serials_scanned_on_two_picks_ship_with_them_and_a_serials_cancel_puts_serial_and_quantity_back()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            // Turns serial control on for the owner's SKUs after the stock exists and before the
            // order is created.
            await data.Exec("UPDATE sku_rule SET IS_SERIAL = 'Y' WHERE OWNER_ID = @o", ("@o", data.Owner));
            var (orderId, picks) = await data.PickedOrder(1, 1);
            // One serial on each SKU's stock line.
            var serials = new[] { await data.StockSerial(), await data.StockSerial(true) };

            // Scans each serial onto its own pick.
            for (var i = 0; i < 2; i++)
                await data.Post("BaseInfoService/SaveShippingSerialDetail", new { pickId = picks[i], serialNos = new[] { serials[i] } });
            // Each serial's GUID from the order's serial history rows; both start in status 10.
            var guids = serials.Select(serial => (string)InboundData.Scalar("SELECT SERIAL_GUID FROM shipping_serial_detail_history WHERE SHIPPING_ORDER_ID = @orderId AND SERIAL_NO = @serial", new { orderId, serial })).ToArray();
            Assert.All(guids, guid => Assert.Equal(10, SerialStatus(guid)));
            // A serial not shipped yet has no shipping to cancel.
            var (ok, error) = await data.Try("ShippingSerialService/CancelShippingSerial", new { serialGuids = new[] { guids[0] } });
            Assert.False(ok);
            Assert.Contains("Outbound_001215", (string)error["error"]);

            // The batch ships the order and moves both serials to 30.
            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("ShippingAppService/BatchShipping", new { ids = new[] { orderId } }))["IS_OK"]);
            Assert.All(guids, guid => Assert.Equal(30, SerialStatus(guid)));
            Assert.Equal(InboundData.Scalar("SELECT SHIPPING_HISTORY_ID FROM shipping_detail_history WHERE SHIPPING_ORDER_ID = @orderId AND ORDER_LINE_ID = 2", new { orderId }),
                InboundData.Scalar("SELECT SDH_GUID FROM shipping_serial_detail_history WHERE SERIAL_GUID = @guid", new { guid = guids[1] }));
            // Shipped serials are gone from stock.
            Assert.Equal(0L, InboundData.Scalar("SELECT COUNT(*) FROM inv_serial WHERE SERIAL_NO IN (@a, @b)", new { a = serials[0], b = serials[1] }));

            // Cancels only the first serial's shipping.
            await data.Post("ShippingSerialService/CancelShippingSerial", new { serialGuids = new[] { guids[0] } });
            // The first serial is back at 10, the second still 30.
            Assert.Equal(10, SerialStatus(guids[0]));
            Assert.Equal(30, SerialStatus(guids[1]));
            Assert.Equal(55, await Status(data, orderId));
            Assert.Equal(0m, data.Line(orderId, 1, "SHIPPED_QTY"));
            Assert.Equal(1m, data.Line(orderId, 1, "PICKED_QTY"));
            Assert.Equal(1m, data.Line(orderId, 2, "SHIPPED_QTY"));
            // The first serial is back in stock.
            Assert.Equal(serials[0], InboundData.Scalar("SELECT SERIAL_NO FROM inv_serial WHERE SERIAL_NO = @serial", new { serial = serials[0] }));
        }

        /// <summary>
        /// Serials scanned on two picks ship, linked to their history, when the load they are
        /// loaded on is shipped.
        /// </summary>
        [Fact]
        public async Task O16_the_serials_scanned_on_two_picks_ship_with_the_load_they_are_loaded_on()
        {
            var data = await OutboundData.Create(host);
            // LoadFlow before the order so the flow includes the loading step.
            await data.LoadFlow();
            await data.Stock(10);
            await data.Exec("UPDATE sku_rule SET IS_SERIAL = 'Y' WHERE OWNER_ID = @o", ("@o", data.Owner));
            var (orderId, picks) = await data.PickedOrder(1, 1);
            var serials = new[] { await data.StockSerial(), await data.StockSerial(true) };
            for (var i = 0; i < 2; i++)
                await data.Post("BaseInfoService/SaveShippingSerialDetail", new { pickId = picks[i], serialNos = new[] { serials[i] } });
            // Creates a load, loads both picks in full and completes it.
            var load = (string)await data.Post("LoadOrderService/AddLoadOrder", new { LOAD_MODE = "20" });
            await data.Post("LoadOrderService/AddLoadOrderDetails", new { odDto = picks.Select(p => new { LOAD_ID = load, PICK_ID = p }).ToArray(), isCompleteLoad = true });
            await data.Post("LoadOrderService/LoadCompleteById", new { loadIds = new[] { load }, loadStatus = "30" });

            // Shipping the load ships the order: header 60.
            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("LoadOrderService/ShippingNew", new { orderIds = new[] { load } }))["IS_OK"]);
            Assert.Equal(60, await Status(data, orderId));
            // Both serial history rows are shipped (30), linked to a shipping history row, and
            // gone from stock.
            var shipped = InboundData.Rows("SELECT SHIPPING_SERIAL_STATUS, SDH_GUID FROM shipping_serial_detail_history WHERE SHIPPING_ORDER_ID = @orderId", new { orderId });
            Assert.Equal(2, shipped.Count);
            Assert.All(shipped, r => { Assert.Equal(30, Convert.ToInt32(r["SHIPPING_SERIAL_STATUS"])); Assert.NotNull(r["SDH_GUID"]); });
            Assert.Equal(0L, InboundData.Scalar("SELECT COUNT(*) FROM inv_serial WHERE SERIAL_NO IN (@a, @b)", new { a = serials[0], b = serials[1] }));
        }

        /// <summary>
        /// Intercepting a picked order cancels it and moves its picked units back to Loc; later, on
        /// a reviewed order, the one-key cancel returns only the units not yet reviewed.
        /// </summary>
        [Fact]
        public async Task O17_a_picked_order_of_two_lines_is_intercepted_cancelled_and_its_goods_moved_back_to_stock_and_a_reviewed_one_undone()
        {
            var data = await OutboundData.Create(host);
            // InterceptData sets the putaway rule, move codes and move number rule used for the
            // way back.
            await data.InterceptData();
            await data.Stock(10);
            var (orderId, picks) = await data.PickedOrder(2, 3);
            // The first pick's target, where both SKUs are checked.
            var toLoc = (string)InboundData.Scalar("SELECT TO_LOC FROM shipping_pick_detail WHERE PICK_ID = @pick", new { pick = picks[0] });

            // Intercepts with Loc as destination and IsReturnOriginalLoc set.
            await data.Post("ShippingOrderInterceptAppService/InterceptOrder", new { shippingOrderId = orderId, interceptOptions = new { ToLoc = data.Loc, IsReturnOriginalLoc = true } });
            // The order is at 160 with both lines picked 0.
            Assert.Equal(160, await Status(data, orderId));
            Assert.Equal(0m, data.Line(orderId, 1, "PICKED_QTY"));
            Assert.Equal(0m, data.Line(orderId, 2, "PICKED_QTY"));
            // A stock move is created with the order id as its external id.
            var move = (string)InboundData.Scalar("SELECT MOVE_ID FROM inv_move WHERE EXTERNAL_MOVE_ID = @orderId", new { orderId });
            Assert.NotNull(move);
            // Nothing left at the target; Loc holds 10 of each again.
            Assert.Equal(0m, StockData.Dec(data.StockLine(toLoc)?["INV_QTY"]));
            Assert.Equal(0m, StockData.Dec(data.StockLine2(toLoc)?["INV_QTY"]));
            Assert.Equal(10m, StockData.Dec(data.StockLine(data.Loc)["INV_QTY"]));
            Assert.Equal(10m, StockData.Dec(data.StockLine2(data.Loc)["INV_QTY"]));

            // The one-key undo of an order whose first line is reviewed one unit of two: the unreviewed picked unit and
            // its allocation go back to stock, the reviewed unit stays picked at the pick location.
            await data.ReviewFlow();
            // A second order of 2 and 3, picked from the 10 of each now back at Loc.
            var (undoId, undoPicks) = await data.PickedOrder(2, 3);
            Assert.Equal("", (string)await data.Post("ReviewService/SaveOrderSkuReview", new { pickID = undoPicks[0], cartonType = "", skuBarcode = data.Sku, weightQty = 0m }));
            // One result with IS_OK Y.
            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("OutboundInfoService/OneKeyCancel", new { Orders = new[] { new { OrderId = undoId } } }))["IS_OK"]);
            Assert.Equal(1m, data.Line(undoId, 1, "PICKED_QTY"));
            Assert.Equal(0m, data.Line(undoId, 1, "ALLOCATED_QTY"));
            Assert.Equal(0m, data.Line(undoId, 1, "SHIPPED_QTY"));
            Assert.Equal(3m, data.Line(undoId, 2, "PICKED_QTY"));
            Assert.Equal(4m, data.Order(undoId, "TOTAL_PICKED_QTY"));
            // 10 - 2 + 1 = 9 of the first SKU at Loc, and 1 picked still at the target.
            Assert.Equal(9m, StockData.Dec(data.StockLine(data.Loc)["INV_QTY"]));
            Assert.Equal(1m, StockData.Dec(data.StockLine(toLoc)?["PICKED_QTY"]));
        }

        /// <summary>
        /// Damage reported at review on a picked order moves the damaged units to a damage location
        /// through a move tied to an abnormal work order, and allocates the same quantities again
        /// on each SKU's own stock.
        /// </summary>
        [Fact]
        public async Task O17_the_damaged_goods_of_a_picked_order_reported_at_review_go_to_the_damage_location_with_an_abnormal_work_order()
        {
            var data = await OutboundData.Create(host);
            await data.ReviewFlow();
            await data.InterceptData();
            await data.Stock(10);
            // Picks 3 of each SKU.
            var (orderId, picks) = await data.PickedOrder(3, 3);
            var toLoc = (string)InboundData.Scalar("SELECT TO_LOC FROM shipping_pick_detail WHERE PICK_ID = @pick", new { pick = picks[0] });
            // Damage location DL plus Run, created below.
            var loc = "DL" + data.Run;
            await data.Exec("INSERT INTO location (LOC, LOC_NAME, IS_ACTIVE, STATUS, VOLUME, Y_COORD) VALUES (@l, @l, 'Y', 'OK', 0, 0)", ("@l", loc));
            // Abnormal work order ids and their status codes.
            InboundData.NumberRule("ABNORMAL_WORK_ORDER", "AW");
            await InboundData.SysCodes(host.Client, "AbnormalStatus", 10, 20, 30);

            // Reports 2 damaged of the first SKU and 3 of the second, type Breaking, to the damage
            // location.
            await data.Post("ShippingOrderReviewAppService/DiseaseUp", new
            {
                DiseaseTypes = new[] { "Breaking" }, ToLoc = loc, OrderIdInfo = new { ShippingOrderId = orderId },
                OutReviewDiseaseUpInfos = new[] { new { SkuId = data.Sku, DamageQty = 2m }, new { SkuId = data.Sku2, DamageQty = 3m } }
            });

            // 2 of the first pick's 3 and the whole second pick: the third unit stays picked on the order.
            Assert.Equal((1m, 0m), (data.Line(orderId, 1, "PICKED_QTY"), data.Line(orderId, 2, "PICKED_QTY")));
            Assert.Equal((0m, 0m, 1m), (data.Line(orderId, 1, "ALLOCATED_QTY"), data.Order(orderId, "TOTAL_ALLOCATED_QTY"), data.Order(orderId, "TOTAL_PICKED_QTY")));
            // Pick 0 and the target location both keep the 1 unit.
            Assert.Equal((1m, 1m), (StockData.Dec(InboundData.Scalar("SELECT PICKED_QTY FROM shipping_pick_detail WHERE PICK_ID = @pick", new { pick = picks[0] })), StockData.Dec(data.StockLine(toLoc)["PICKED_QTY"])));
            // The damage location holds 2 and 3.
            Assert.Equal((2m, 3m), (StockData.OnLoc(data.Sku, loc), StockData.OnLoc(data.Sku2, loc)));
            // One work order for the order, reason Breaking; its associated move is in status 60.
            var order = Assert.Single(InboundData.Rows("SELECT ABNORMAL_WORK_ORDER_ID, ABNORMAL_REASON, ASSOCIATED_ID FROM abnormal_work_order WHERE SOURCE_ORDER_ID = @orderId", new { orderId }));
            Assert.Equal(("Breaking", 60), ((string)order["ABNORMAL_REASON"], Convert.ToInt32(InboundData.Scalar("SELECT MOVE_STATUS_SC FROM inv_move WHERE MOVE_ID = @m", new { m = order["ASSOCIATED_ID"] }))));
            // Its lines hold 2 and 3, in line order.
            Assert.Equal(new[] { 2m, 3m }, InboundData.Rows("SELECT ABNORMAL_QTY FROM abnormal_work_order_detail WHERE ABNORMAL_WORK_ORDER_ID = @id ORDER BY LINE_ID", new { id = order["ABNORMAL_WORK_ORDER_ID"] }).Select(r => StockData.Dec(r["ABNORMAL_QTY"])));
            // The second move (PickReviewMove) allocates each SKU's damaged quantity on that SKU's own stock.
            var reviewMove = InboundData.Rows("SELECT d.SKU_ID, d.LOT, d.MOVE_QTY FROM inv_move_detail d JOIN inv_move m ON m.MOVE_ID = d.MOVE_ID WHERE m.EXTERNAL_MOVE_ID = @orderId AND m.MOVE_TYPE_SC = 'PickReviewMove' ORDER BY d.LINE_ID", new { orderId });
            // The review move's lines name each SKU with its own lot and damaged quantity.
            Assert.Equal(new[] { (data.Sku, data.Lot, 2m), (data.Sku2, data.Lot2, 3m) }, reviewMove.Select(r => ((string)r["SKU_ID"], (string)r["LOT"], StockData.Dec(r["MOVE_QTY"]))));
            // Those quantities are allocated again on the stock lines at Loc: 2 and 3.
            Assert.Equal((2m, 3m), (StockData.Dec(data.StockLine(data.Loc)["ALLOCATED_QTY"]), StockData.Dec(data.StockLine2(data.Loc)["ALLOCATED_QTY"])));
        }

        /// <summary>
        /// When the picks took whole received stock lines, damage moves only the damaged part,
        /// keeps the rest picked, and allocates the damaged quantities on a later receipt.
        /// </summary>
        [Fact]
        public async Task O17_damage_on_two_picks_that_took_their_whole_received_stock_lines_moves_the_damaged_part_and_keeps_the_rest_picked()
        {
            var data = await OutboundData.Create(host);
            await data.ReviewFlow();
            await data.InterceptData();
            // Receives 4 and 3 onto Dock under attribute A; the order of 4 and 3 takes those lines
            // whole.
            await data.Received("A", 4, 3);
            var (orderId, picks) = await data.PickedOrder(4, 3);
            // A later receipt (lots of its own) holds the stock that the damaged quantities are allocated on again.
            await data.Received("B", 5, 5);
            // A damage location and the abnormal work order setup, as in the test above.
            var loc = "DL" + data.Run;
            await data.Exec("INSERT INTO location (LOC, LOC_NAME, IS_ACTIVE, STATUS, VOLUME, Y_COORD) VALUES (@l, @l, 'Y', 'OK', 0, 0)", ("@l", loc));
            InboundData.NumberRule("ABNORMAL_WORK_ORDER", "AW");
            await InboundData.SysCodes(host.Client, "AbnormalStatus", 10, 20, 30);

            // Reports 1 damaged of the first SKU and 2 of the second.
            await data.Post("ShippingOrderReviewAppService/DiseaseUp", new
            {
                DiseaseTypes = new[] { "Breaking" }, ToLoc = loc, OrderIdInfo = new { ShippingOrderId = orderId },
                OutReviewDiseaseUpInfos = new[] { new { SkuId = data.Sku, DamageQty = 1m }, new { SkuId = data.Sku2, DamageQty = 2m } }
            });

            // Picks keep 4 - 1 = 3 and 3 - 2 = 1.
            Assert.Equal(new[] { 3m, 1m }, picks.Select(pick => StockData.Dec(InboundData.Scalar("SELECT PICKED_QTY FROM shipping_pick_detail WHERE PICK_ID = @pick", new { pick }))));
            // The damage location holds 1 and 2.
            Assert.Equal((1m, 2m), (StockData.OnLoc(data.Sku, loc), StockData.OnLoc(data.Sku2, loc)));
            // Allocations of 1 and 2 now sit on the SKUs' stock at Dock.
            Assert.Equal(new[] { 1m, 2m }, new[] { data.Sku, data.Sku2 }.Select(sku => StockData.Dec(InboundData.Scalar("SELECT SUM(ALLOCATED_QTY) FROM inv_lot_loc_lpn_case WHERE SKU_ID = @sku AND LOC = @dock", new { sku, dock = data.Dock }))));
        }

        /// <summary>
        /// Shipping status of one serial history row by its GUID, read through InboundData.
        /// </summary>
        private static int SerialStatus(string guid)
        {
            return Convert.ToInt32(InboundData.Scalar("SELECT SHIPPING_SERIAL_STATUS FROM shipping_serial_detail_history WHERE SERIAL_GUID = @guid", new { guid }));
        }

        /// <summary>
        /// The order header's status as an int, read through the run's own connection.
        /// </summary>
        private static async Task<int> Status(OutboundData data, string orderId)
        {
            return Convert.ToInt32(await data.Scalar("SELECT ORDER_STATUS_SC FROM shipping_order WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId)));
        }

        /// <summary>
        /// The order save of two orders stores each order's waybill and route.
        /// </summary>
        [Fact]
        public async Task O1_two_orders_edited_by_the_order_save_keep_their_waybill_and_route()
        {
            var data = await OutboundData.Create(host);
            var first = await data.CreateOrder(2);
            var second = await data.CreateOrder(3);

            // The save answers an empty list on success.
            Assert.Empty((JArray)await data.Post("OutboundInfoService/SaveTELDEFENShippingOrders", new
            {
                shippingOrders = new[] { new { SHIPPING_ORDER_ID = first, WAYBILL_NO = "WB1" + data.Run, ROUTE_ID = "R1" }, new { SHIPPING_ORDER_ID = second, WAYBILL_NO = "WB2" + data.Run, ROUTE_ID = "R2" } }
            }));
            // Each order gets its own waybill and route.
            Assert.Equal("WB1" + data.Run + "/R1", await data.Scalar("SELECT CONCAT(WAYBILL_NO, '/', ROUTE_ID) FROM shipping_order WHERE SHIPPING_ORDER_ID = @id", ("@id", first)));
            Assert.Equal("WB2" + data.Run + "/R2", await data.Scalar("SELECT CONCAT(WAYBILL_NO, '/', ROUTE_ID) FROM shipping_order WHERE SHIPPING_ORDER_ID = @id", ("@id", second)));
        }

        /// <summary>
        /// A transport update keyed only by waybill numbers reaches each order holding the waybill.
        /// </summary>
        [Fact]
        public async Task O1_the_transport_of_two_orders_given_by_their_waybill_numbers_alone_goes_to_each_order()
        {
            var data = await OutboundData.Create(host);
            var carrier = "CA" + data.Run;
            // Saves a carrier so its id can be set on the orders.
            Assert.True((bool)await data.Post("CarrierService/SaveCarrier", new { CARRIER_ID = carrier, CARRIER_NAME = carrier }));
            var orders = new[] { "SO1" + data.Run, "SO2" + data.Run };
            // Two orders with waybills WB1 and WB2, each with one line.
            foreach (var n in new[] { 1, 2 })
                Assert.Equal(orders[n - 1], (string)await data.Post("ShippingOrderService/CreateOrder", new
                {
                    SHIPPING_ORDER_ID = orders[n - 1],
                    OWNER_ID = data.Owner,
                    ORDER_TYPE_SC = OutboundData.OrderType,
                    WAYBILL_NO = "WB" + n + data.Run,
                    ShippingOrderDetailList = new[] { new { SKU_ID = data.Sku, ORDER_QTY = 1m } }
                }));

            // Updates carrier and driver by waybill alone, with no order id.
            var results = (JArray)await data.Post("BaseInfoService/UpdateShippingOrderTransportInfo", new
            {
                data = new[] { new { WAYBILL_NO = "WB1" + data.Run, CARRIER_ID = carrier, DRIVER_NAME = "D1" }, new { WAYBILL_NO = "WB2" + data.Run, CARRIER_ID = carrier, DRIVER_NAME = "D2" } }
            });

            // Every result must be Y.
            Assert.All(results, r => Assert.Equal("Y", (string)r["IS_OK"]));
            foreach (var n in new[] { 1, 2 })
                Assert.Equal("WB" + n + data.Run + "/" + carrier + "/D" + n, await data.Scalar("SELECT CONCAT(s.WAYBILL_NO, '/', p.CARRIER_ID, '/', t.DRIVER_NAME) FROM shipping_order s " +
                    "JOIN shipping_trade_partner p ON p.SHIPPING_ORDER_ID = s.SHIPPING_ORDER_ID JOIN shipping_transport t ON t.SHIPPING_ORDER_ID = s.SHIPPING_ORDER_ID WHERE s.SHIPPING_ORDER_ID = @id", ("@id", orders[n - 1])));
        }

        /// <summary>
        /// Two orders keep the customer order id and UDFs they were created with, and the order
        /// search answers them.
        /// </summary>
        [Fact]
        public async Task O1_two_orders_keep_the_customer_order_and_udfs_they_were_given_and_the_order_search_answers_them()
        {
            var data = await OutboundData.Create(host);
            foreach (var n in new[] { "1", "2" })
            {
                var orderId = "SO" + n + data.Run;
                // Each order sends its customer order id and two UDFs, SO_UDF1 and SO_UDF31.
                await data.Post("ShippingOrderService/CreateOrder", new
                {
                    SHIPPING_ORDER_ID = orderId,
                    OWNER_ID = data.Owner,
                    ORDER_TYPE_SC = OutboundData.OrderType,
                    CUST_ORDER_ID = "CO" + n,
                    SO_UDF1 = "U1-" + n,
                    SO_UDF31 = "U31-" + n,
                    ShippingOrderDetailList = new[] { new { SKU_ID = data.Sku, ORDER_QTY = 2m }, new { SKU_ID = data.Sku2, ORDER_QTY = 3m } }
                });
                // The customer order id is stored on the header, SO_UDF31 in the UDF table.
                Assert.Equal("CO" + n, await data.Scalar("SELECT CUST_ORDER_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId)));
                Assert.Equal("U31-" + n, await data.Scalar("SELECT SO_UDF31 FROM shipping_udf WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId)));
                // The search finds the order by id; its answer carries SO_UDF1.
                var order = Assert.Single((JArray)await data.Post("ShippingService/Search", Search("SHIPPING_ORDER_ID", orderId)));
                Assert.Equal("U1-" + n, (string)order["SO_UDF1"]);
            }
        }

        /// <summary>
        /// Two load orders keep the car, route and remark they were created with.
        /// </summary>
        [Fact]
        public async Task O13_two_load_orders_keep_the_car_route_and_remark_they_were_given()
        {
            var data = await OutboundData.Create(host);
            // LoadFlow registers load mode 20 and the load number rule.
            await data.LoadFlow();
            var first = (string)await data.Post("LoadOrderService/AddLoadOrder", new { LOAD_MODE = "20", CAR_ID = "CAR1" + data.Run, ROUTE_ID = "R1", LOAD_REMARK = "first" });
            var second = (string)await data.Post("LoadOrderService/AddLoadOrder", new { LOAD_MODE = "20", CAR_ID = "CAR2" + data.Run, ROUTE_ID = "R2", LOAD_REMARK = "second" });
            // Each load stores its own car, route and remark.
            Assert.Equal("CAR1" + data.Run + "/R1/first", InboundData.Scalar("SELECT CONCAT(CAR_ID, '/', ROUTE_ID, '/', LOAD_REMARK) FROM load_order WHERE LOAD_ID = @first", new { first }));
            Assert.Equal("CAR2" + data.Run + "/R2/second", InboundData.Scalar("SELECT CONCAT(CAR_ID, '/', ROUTE_ID, '/', LOAD_REMARK) FROM load_order WHERE LOAD_ID = @second", new { second }));
        }

        /// <summary>
        /// Two containers created in one call keep their own remark and weight.
        /// </summary>
        [Fact]
        public async Task O12_two_containers_created_together_keep_the_remark_and_weight_they_were_given()
        {
            var data = await OutboundData.Create(host);
            var customer = "CU" + data.Run;
            await data.Exec("INSERT INTO customer (CUSTOMER_ID, CUSTOMER_NAME, PALLET_VOLUME_LIMIT, PALLET_WEIGHT_LIMIT) VALUES (@c, @c, 0, 0)", ("@c", customer));
            // Container ids come from this number rule.
            InboundData.NumberRule("SHIPPING_CONTAINER", "SC");

            // BatchCreate answers the new ids in the order of the list.
            var ids = (JArray)await data.Post("ShippingContainerService/BatchCreate", new
            {
                dtoList = new[] { new { CUSTOMER_ID = customer, CONTAINER_CREATION_MODE = "10", SCONTAINER_REMARK = "first", WEIGHT = 1.5m }, new { CUSTOMER_ID = customer, CONTAINER_CREATION_MODE = "10", SCONTAINER_REMARK = "second", WEIGHT = 2.5m } }
            });
            // The first id holds "first" and the second "second" with weight 2.5.
            Assert.Equal("first", InboundData.Scalar("SELECT SCONTAINER_REMARK FROM shipping_container WHERE SHIPPING_CONTAINER_ID = @id", new { id = (string)ids[0] }));
            Assert.Equal("second", InboundData.Scalar("SELECT SCONTAINER_REMARK FROM shipping_container WHERE SHIPPING_CONTAINER_ID = @id", new { id = (string)ids[1] }));
            Assert.Equal(2.5m, StockData.Dec(InboundData.Scalar("SELECT WEIGHT FROM shipping_container WHERE SHIPPING_CONTAINER_ID = @id", new { id = (string)ids[1] })));
        }

        /// <summary>
        /// A packing list of two cartons stores its external id and each carton's seal and remark.
        /// </summary>
        [Fact]
        public async Task O11_a_packing_list_of_two_cartons_keeps_its_external_id_and_each_cartons_seal_and_remark()
        {
            var data = await OutboundData.Create(host);
            var orderId = await data.CreateOrder(5);
            var packingId = "PL" + data.Run;
            // Two cartons of 2 and 3, each with its seal and remark.
            await data.Post("ShippingPackingService/AddPacking", new
            {
                SHIPPING_PACKING_ID = packingId,
                SHIPPING_ORDER_ID = orderId,
                EXTERNAL_PACKING_ID = "EP" + data.Run,
                packingdetail = new[]
                {
                    new { CARTON_NO = "C1" + data.Run, SEAL_NO = "SEAL1", SPD_REMARK = "first", packingdetaillist = new[] { new { SHIPPING_ORDER_ID = orderId, CARTON_NO = "C1" + data.Run, SKU_ID = data.Sku, PACKING_QTY = 2m } } },
                    new { CARTON_NO = "C2" + data.Run, SEAL_NO = "SEAL2", SPD_REMARK = "second", packingdetaillist = new[] { new { SHIPPING_ORDER_ID = orderId, CARTON_NO = "C2" + data.Run, SKU_ID = data.Sku, PACKING_QTY = 3m } } }
                }
            });
            // External id on the packing header.
            Assert.Equal("EP" + data.Run, await data.Scalar("SELECT EXTERNAL_PACKING_ID FROM shipping_packing WHERE SHIPPING_PACKING_ID = @p", ("@p", packingId)));
            // Seals and remarks concatenated in carton order.
            Assert.Equal("SEAL1/first,SEAL2/second", await data.Scalar("SELECT GROUP_CONCAT(CONCAT(SEAL_NO, '/', SPD_REMARK) ORDER BY CARTON_NO) FROM shipping_packing_detail WHERE SHIPPING_PACKING_ID = @p", ("@p", packingId)));
        }

        /// <summary>
        /// Each of two sampling ratios saved for its own logical warehouse keeps its coefficient.
        /// </summary>
        [Fact]
        public async Task O10_two_sampling_ratios_keep_the_coefficient_they_were_given()
        {
            var data = await OutboundData.Create(host);
            foreach (var (wh, ratio) in new[] { ("LW1" + data.Run, 30), ("LW2" + data.Run, 60) })
            {
                // Save answers the ratio's id, used with the warehouse to read it back.
                var id = (string)await data.Post("SamplingRatioService/Save", new { LOGICAL_WH_ID = wh, SAMPLING_RATIO_COEFFICIENT = ratio });
                Assert.Equal(ratio, Convert.ToInt32(await data.Scalar("SELECT SAMPLING_RATIO_COEFFICIENT FROM sampling_ratio WHERE ID = @id AND LOGICAL_WH_ID = @wh", ("@id", id), ("@wh", wh))));
            }
        }

        /// <summary>
        /// Shipping two picked orders of ordinary size as whole orders ships both.
        /// </summary>
        [Fact]
        public async Task O14_a_whole_order_shipping_of_two_picked_orders_of_ordinary_size_ships_both()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(20);
            // Orders of 2 and 1 and of 3 and 4 against 20 of each SKU.
            var orders = new[] { await data.CreateOrder(2, 1), await data.CreateOrder(3, 4) };
            foreach (var orderId in orders)
            {
                // Allocates and picks each order in turn.
                Assert.Contains((JArray)await data.Post("AllocationAppService/AutoAllocateAsPossible", new { shippingOrderId = orderId }), r => (string)r["IS_OK"] == "Y");
                Assert.All((JArray)await data.Post("ShippingPickService/ConfirmPick", new { pickIds = data.Picks(orderId) }), r => Assert.Equal("Y", (string)r["IS_OK"]));
            }

            // Neither order has 100 lines, so both go in the batch of ordinary orders.
            Assert.All((JArray)await data.Post("ShippingAppService/ShippingWholeOrder", new { shippingOrderIds = orders }), r => Assert.Equal("Y", (string)r["IS_OK"]));
            foreach (var orderId in orders)
                Assert.Equal(60, await Status(data, orderId));
            // Each line ships its full quantity.
            Assert.Equal((2m, 1m, 3m, 4m), (data.Line(orders[0], 1, "SHIPPED_QTY"), data.Line(orders[0], 2, "SHIPPED_QTY"), data.Line(orders[1], 1, "SHIPPED_QTY"), data.Line(orders[1], 2, "SHIPPED_QTY")));
        }

        /// <summary>
        /// A split of a line that is part shipped keeps the line with its shipped quantity.
        /// </summary>
        [Fact]
        public async Task O18_a_pick_split_of_a_line_shipped_in_part_keeps_the_line_with_its_shipped_quantity()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            // Line 1 of 3: 2 of its picked units go back to stock, the third is shipped, so it holds 1 shipped and none picked.
            var (orderId, picks) = await data.PickedOrder(3, 1);
            await data.Post("ShippingPickService/CancelPickByIds", new { orderid = orderId, datas = new[] { new { PICK_ID = picks[0], PICKED_QTY = 2m } } });
            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("ShippingAppService/BatchShipping", new { ids = new[] { orderId } }))["IS_OK"]);
            Assert.Equal(1m, data.Line(orderId, 1, "SHIPPED_QTY"));
            Assert.Equal(0m, data.Line(orderId, 1, "PICKED_QTY"));

            // The split takes off the 2 units not picked or shipped; the line stays with its shipped unit.
            await data.Post("OutboundInfoService/SplitShippingOrderDetail", new { shippingOrderId = orderId, lineIds = new[] { 1m }, step = 30 });
            // The line keeps 1 ordered, equal to its 1 shipped.
            Assert.Equal(1m, data.Line(orderId, 1, "ORDER_QTY"));
            Assert.Equal(1m, data.Line(orderId, 1, "SHIPPED_QTY"));
        }

        /// <summary>
        /// A whole-order cancel to new of two allocated orders brings both back to new and releases
        /// all their stock.
        /// </summary>
        [Fact]
        public async Task O3_a_whole_order_cancel_to_new_of_two_allocated_orders_gives_both_back_new_with_their_stock()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(20);
            // 2 and 1 plus 3 and 4 against 20 of each SKU.
            var orders = new[] { await data.AllocatedOrder(2, 1), await data.AllocatedOrder(3, 4) };

            // Every result must be Y.
            Assert.All((JArray)await data.Post("ShippingOrderAppService/WholeOrderCancelToNew", new { shippingOrderIds = orders }), r => Assert.Equal("Y", (string)r["IS_OK"]));
            foreach (var orderId in orders)
            {
                // Header and allocation step back to 10.
                Assert.Equal((10, 10), (await Status(data, orderId), data.Step(orderId, 20)));
                Assert.Equal((0m, 0m, 0m), (data.Line(orderId, 1, "ALLOCATED_QTY"), data.Line(orderId, 2, "ALLOCATED_QTY"), data.Order(orderId, "TOTAL_ALLOCATED_QTY")));
                // The highest line status is 10, so no line stayed above new.
                Assert.Equal(10, Convert.ToInt32(await data.Scalar("SELECT MAX(ORDER_STATUS_SC) FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId))));
                // No pick row keeps an allocation.
                Assert.Equal(0L, await data.Scalar("SELECT COUNT(*) FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @id AND ALLOCATED_QTY > 0", ("@id", orderId)));
            }
            // Neither SKU's stock line holds an allocation.
            Assert.Equal((0m, 0m), (StockData.Dec(data.StockLine(data.Loc)["ALLOCATED_QTY"]), StockData.Dec(data.StockLine2(data.Loc)["ALLOCATED_QTY"])));
        }

        /// <summary>
        /// Allocating a main and a side seal to a load order gives each its own line number.
        /// </summary>
        [Fact]
        public async Task O13_a_main_and_a_side_seal_allocated_to_a_load_order_take_their_own_line_numbers()
        {
            var data = await OutboundData.Create(host);
            await data.LoadFlow();
            // Two seals in status 10 to allocate.
            await data.Exec("INSERT INTO seal (SEAL_ID, STATUS) VALUES (CONCAT('SA', @r), 10), (CONCAT('SB', @r), 10)", ("@r", data.Run));
            var load = (string)await data.Post("LoadOrderService/AddLoadOrder", new { LOAD_MODE = "20" });

            // Asks for one main and one side seal.
            var allocated = Assert.Single((JArray)await data.Post("LoadOrderService/Allocation", new { LoadID = load, dydata = new { SEAL_MAIN = 1, SEAL_SIDE = 1, CREATED_WHO = "admin" } }));
            Assert.Equal("Y", (string)allocated["IS_OK"]);
            Assert.Equal(new[] { "1|10", "2|20" }, InboundData.Rows("SELECT LINE_ID, SEAL_TYPE FROM load_seal WHERE LOAD_ID = @load ORDER BY LINE_ID, SEAL_TYPE", new { load })
                .Select(r => StockData.Dec(r["LINE_ID"]).ToString("0") + "|" + r["SEAL_TYPE"]).ToArray());
        }

        /// <summary>
        /// An order update refused for an unknown SKU leaves the order's header, transport and UDF
        /// as stored.
        /// </summary>
        [Fact]
        public async Task O1_an_order_update_refused_for_an_unknown_sku_keeps_the_orders_stored_header_transport_and_udf()
        {
            var data = await OutboundData.Create(host);
            var orderId = await data.CreateOrder(3, 4);
            // One update with new header, transport and UDF fields and a line of SKU X plus Run,
            // which does not exist.
            var update = new[] { new { SHIPPING_ORDER_ID = orderId, OWNER_ID = data.Owner, ORDER_TYPE_SC = OutboundData.OrderType, EXTERNAL_ORDER_ID2 = "E2" + data.Run, ROUTE = "R" + data.Run, SO_UDF1 = "U" + data.Run,
                ShippingOrderDetailList = new[] { new { SKU_ID = "X" + data.Run, ORDER_QTY = 1m } } } };

            // The list is sent as a JSON string; the result text names the unknown SKU.
            var answer = await data.Post("BaseInfoService/SaveJsonAndOutDetail", new { operation = "SHIPPING_ORDER", objlistjson = Newtonsoft.Json.JsonConvert.SerializeObject(update) });
            Assert.Contains("X" + data.Run, (string)answer["result"]);
            // None of the three fields was written.
            Assert.Null(await data.Scalar("SELECT EXTERNAL_ORDER_ID2 FROM shipping_order WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId)));
            Assert.Null(await data.Scalar("SELECT ROUTE FROM shipping_transport WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId)));
            Assert.Null(await data.Scalar("SELECT SO_UDF1 FROM shipping_udf WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId)));
        }

        /// <summary>
        /// Pre-allocating a line again adds only the new reservation to the order total.
        /// </summary>
        [Fact]
        public async Task O3_a_line_pre_allocated_again_adds_only_its_new_reservation_to_the_order_total()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            await data.Exec("INSERT INTO preallocate_rule (PREALLOCATE_RULE_ID, IS_ACTIVE, PREALLOCATE_LEVEL_SC) VALUES (@o, 'Y', 'BySku');" +
                            "INSERT INTO preallocate_rule_detail (PREALLOCATE_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, PACKAGE_LEVEL_SC) VALUES (@o, 1, 1, '1');" +
                            "UPDATE sku_rule SET PREALLOCATE_RULE_ID = @o WHERE OWNER_ID = @o;", ("@o", data.Owner));
            // Same rule setup as the other pre-allocation tests.
            InboundData.NumberRule("SHIPPING_PREALLOCATE_DETAIL", "PA");
            var orderId = await data.CreateOrder(2, 3);

            // Line 1 first, then both lines: line 1 is reserved again in the second call.
            Assert.Equal("", (string)await data.Post("OutboundInfoService/Preallocate", new { shippingorderid = orderId, lineids = "1" }));
            Assert.Equal("", (string)await data.Post("OutboundInfoService/Preallocate", new { shippingorderid = orderId, lineids = "1,2" }));
            Assert.Equal(3m, data.Line(orderId, 2, "PREALLOCATED_QTY"));
            Assert.Equal(data.Line(orderId, 1, "PREALLOCATED_QTY") + data.Line(orderId, 2, "PREALLOCATED_QTY"), data.Order(orderId, "TOTAL_PREALLOCATED_QTY"));
        }

        /// <summary>
        /// Packing one pick of an order onto an equipment line binds that pick only.
        /// </summary>
        [Fact]
        public async Task O13_goods_packing_of_one_pick_of_an_order_onto_an_equipment_line_binds_that_pick_only()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var orderId = await data.AllocatedOrder(4, 6);
            var picks = data.Picks(orderId);
            // Renders a pick's PICK_UDF3, PICK_UDF4 and IS_LOAD as a comma-joined string.
            string Binding(string pick) => string.Join("|", InboundData.Rows("SELECT PICK_UDF3, PICK_UDF4, IS_LOAD FROM shipping_pick_detail WHERE PICK_ID = @pick", new { pick })
                .Select(r => r["PICK_UDF3"] + "," + r["PICK_UDF4"] + "," + r["IS_LOAD"]));

            // The equipment number is sent as the number, a bar and a line number; only pick 0 is
            // sent.
            var answer = Assert.Single((JArray)await data.Post("OutboundInfoService/AllocateShippingEquitmentPack", new { shippingorderid = orderId, pickids = picks[0], shequipmentNo = "EQ" + data.Run + "|1", transportModeGId = "", transportModeId = "" }));
            Assert.Equal("Y", (string)answer["IS_OK"]);
            Assert.Equal("1,EQ" + data.Run + ",Y", Binding(picks[0]));
            // Pick 1 is untouched: empty fields and N.
            Assert.Equal(",,N", Binding(picks[1]));
        }

        /// <summary>
        /// A transport import with a trade term not in the codes refuses that row and updates the
        /// other order.
        /// </summary>
        [Fact]
        public async Task O1_a_transport_import_with_a_trade_term_not_in_the_codes_refuses_that_row_and_updates_the_other_order()
        {
            var data = await OutboundData.Create(host);
            var orders = new[] { await data.CreateOrder(1), await data.CreateOrder(2) };
            for (var i = 0; i < 2; i++)
                await data.Exec("UPDATE shipping_order SET EXTERNAL_ORDER_ID = @e WHERE SHIPPING_ORDER_ID = @id", ("@e", "E" + i + data.Run), ("@id", orders[i]));
            var term = "F" + data.Run;
            // Registers one valid IncoTerms code.
            Assert.True((bool)await data.Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "IncoTerms", SYS_CODE = term, SYS_CODE_DESCR = term, IS_ACTIVE = "Y" }));

            // Row E0 uses an unregistered term, row E1 the registered one.
            var answer = (JArray)await data.Post("OutboundInfoService/UpdateShippingTransport", new { dataList = new[] { new { EXTERNAL_ORDER_ID = "E0" + data.Run, INCO_TERMS_SC = "X" + data.Run }, new { EXTERNAL_ORDER_ID = "E1" + data.Run, INCO_TERMS_SC = term } } });
            // Every answered row concerns E0.
            Assert.All(answer, r => Assert.Equal("E0" + data.Run, (string)r["DATA"]["EXTERNAL_ORDER_ID"]));
            // Order 0 keeps no term; order 1 gets the registered one.
            Assert.Null(await data.Scalar("SELECT INCO_TERMS_SC FROM shipping_transport WHERE SHIPPING_ORDER_ID = @id", ("@id", orders[0])));
            Assert.Equal(term, await data.Scalar("SELECT INCO_TERMS_SC FROM shipping_transport WHERE SHIPPING_ORDER_ID = @id", ("@id", orders[1])));
        }

        /// <summary>
        /// A pick cancel over a picked order and a new order cancels the first and answers the
        /// refusal of the second.
        /// </summary>
        [Fact]
        public async Task O8_a_cancel_pick_of_a_picked_order_with_an_order_not_picked_cancels_the_first_and_answers_the_refusal_of_the_second()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var (picked, _) = await data.PickedOrder(4, 6);
            var fresh = await data.CreateOrder(1);

            // Both ids comma-joined.
            var answer = (JArray)await data.Post("OutboundInfoService/CancelPick", new { shippingorderids = picked + "," + fresh });
            // The new order's result is N; all of the picked order's results are Y.
            Assert.Contains(answer, r => (string)r["DATA_ID"] == fresh && (string)r["IS_OK"] == "N");
            Assert.All(answer.Where(r => (string)r["DATA_ID"] == picked), r => Assert.Equal("Y", (string)r["IS_OK"]));
            // The picked order has nothing picked and is back at 20.
            Assert.Equal((0m, 20), (data.Order(picked, "TOTAL_PICKED_QTY"), await Status(data, picked)));
        }

        /// <summary>
        /// Cancelling shipped history lines together with a line of an unknown order puts the picks
        /// back and answers N for the unknown one.
        /// </summary>
        [Fact]
        public async Task O14_a_cancel_of_the_shipped_lines_of_an_order_and_of_an_unknown_order_puts_the_picks_back_and_answers_the_unknown_one()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var (orderId, _) = await data.PickedOrder(2, 3);
            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("ShippingAppService/BatchShipping", new { ids = new[] { orderId } }))["IS_OK"]);
            // All columns of the order's history rows, sent back as they are.
            var history = InboundData.Rows("SELECT * FROM shipping_detail_history WHERE SHIPPING_ORDER_ID = @orderId", new { orderId });
            // A copy of the first row with an order id that does not exist.
            var unknown = new System.Collections.Generic.Dictionary<string, object>(history[0]) { ["SHIPPING_ORDER_ID"] = "NO" + data.Run };

            // The real rows plus the copy.
            var results = (JArray)await data.Post("ShippingPickService/CancelShipping", new { pickDetailList = history.Append(unknown) });
            // The copy is answered N under the unknown id.
            Assert.Contains(results, r => (string)r["DATA_ID"] == "NO" + data.Run && (string)r["IS_OK"] == "N");
            // Both lines back to 0 shipped with 2 and 3 picked; header 30.
            Assert.Equal((0m, 0m), (data.Line(orderId, 1, "SHIPPED_QTY"), data.Line(orderId, 2, "SHIPPED_QTY")));
            Assert.Equal((2m, 3m), (data.Line(orderId, 1, "PICKED_QTY"), data.Line(orderId, 2, "PICKED_QTY")));
            Assert.Equal(30, await Status(data, orderId));
        }

        /// <summary>
        /// The manual stock-up search of a line answers the free stock of its SKU and leaves it
        /// free.
        /// </summary>
        [Fact]
        public async Task O6_the_manual_stock_up_search_of_an_order_line_answers_the_free_stock_of_its_sku_and_leaves_it_free()
        {
            var data = await OutboundData.Create(host);
            // Tracks LOC and LOT and shows them.
            var show = new[] { "LOC", "LOT" }.Select(f => new { FIELD_ID = f, IS_STOCKUP_TRACKING = "Y", IS_STOCKUP_SCAN = "N", IS_STOCKUP_SHOW = "Y", IS_STOCKUP_LOTATTR = "N" }).ToArray();
            Assert.True((bool)await data.Post("StockupRuleService/SaveStockupRule", new { STOCKUP_RULE_ID = "SR" + data.Run, IS_ACTIVE = "Y", StockupRuleDetailList = show }));
            // Set on the owner only: no StockupFlow and no sku_rule change.
            await data.Exec("UPDATE owner SET STOCKUP_RULE_ID = @r WHERE OWNER_ID = @o", ("@r", "SR" + data.Run), ("@o", data.Owner));
            await data.Stock(10);
            // Sets a location level on Loc.
            await data.Exec("UPDATE location SET LOC_LEVEL = 1 WHERE LOC = @l", ("@l", data.Loc));
            var orderId = await data.CreateOrder(4, 3);

            var rows = (JArray)await data.Post("OutboundInfoService/GetManualStockUpData", new
            {
                shippingorderid = orderId,
                lined = "1",
                ShippingStockDTO = new { OWNER_ID = data.Owner, SKU_ID = data.Sku },
                seachParameters = new { QueryModel = new { Items = new object[0] }, PageInfo = new { CurrentPage = 1, PageSize = 10 } }
            });
            // One row: Loc, Lot, 10 available, this order.
            var row = Assert.Single(rows);
            Assert.Equal((data.Loc, data.Lot, 10m, orderId), ((string)row["LOC"], (string)row["LOT"], (decimal)row["AVAILABLE_QTY"], (string)row["SHIPPING_ORDER_ID"]));
            // Stock unchanged: 10 on hand and nothing allocated.
            Assert.Equal((10m, 0m), (StockData.Dec(data.StockLine(data.Loc)["INV_QTY"]), StockData.Dec(data.StockLine(data.Loc)["ALLOCATED_QTY"])));
        }

        /// <summary>
        /// Removing a new and an allocated order from their wave removes the new one and leaves the
        /// allocated one in the wave with its pick task.
        /// </summary>
        [Fact]
        public async Task O4_removing_a_new_and_an_allocated_order_from_their_wave_removes_the_new_one_and_leaves_the_allocated_one_with_its_pick_task()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var template = await data.WaveTemplate();
            // Two orders run into one wave.
            var (allocated, reopened) = (await data.CreateOrder(2, 3), await data.CreateOrder(1, 1));
            await data.Post("OutboundInfoService/RunWave", new { waveTemplateId = template, shippingOrderIds = new[] { allocated, reopened } });
            var waveId = (string)InboundData.Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @allocated", new { allocated });
            // Cancelling one order's allocation brings it back to 10.
            await data.Post("AllocationAppService/CancelAllocateAsPossible", new { shippingOrderId = reopened });
            Assert.Equal((20, 10), (await Status(data, allocated), await Status(data, reopened)));
            // Task generation rule as in the O7 test above.
            await data.Exec("INSERT INTO generate_task_rule (GENERATE_TASK_RULE_ID, BILL_TYPE, EXCUTE_MODE) VALUES (@t, 'ShippingOrder', 'Allocated');" +
                            "INSERT INTO generate_task_rule_detail (GENERATE_TASK_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE, TASK_DIMENSION, TASK_STATUS, PICK_TASK_TYPE) VALUES (@t, 1, 1, 'Y', 'OWNER_ID', '10', 'PIECE');" +
                            "UPDATE wave_template SET GENERATE_TASK_RULE_ID = @t WHERE WAVE_TEMPLATE_ID = @t;" +
                            "UPDATE location SET ZONE_ID = @t WHERE LOC = @l; INSERT INTO area_detail (AREA_ID, LINE_ID, ZONE_ID) VALUES (@t, 1, @t)", ("@t", template), ("@l", data.Loc));
            InboundData.NumberRule("WAVE_PICK_TASK", "WT");
            await data.Post("WaveAppService/CreateWavePickTask", new { waveId });
            var task = (string)InboundData.Scalar("SELECT TASK_ID FROM wave_pick_task WHERE WAVE_ID = @waveId", new { waveId });
            // Distributed, the task goes to 20.
            Assert.Empty((JArray)await data.Post("WavePickTaskService/Distribute", new { ids = new[] { task } }));

            // Asks to remove both orders; at least one result must be Y.
            Assert.Contains((JArray)await data.Post("WaveAppService/DeleteWaveDetail", new { waveId, shippingOrderIdList = new[] { allocated, reopened } }), r => (string)r["IS_OK"] == "Y");
            // Only the allocated order is left in the wave.
            Assert.Equal(new[] { allocated }, InboundData.Rows("SELECT SHIPPING_ORDER_ID FROM wave_detail WHERE WAVE_ID = @waveId", new { waveId }).Select(r => (string)r["SHIPPING_ORDER_ID"]));
            // The task still holds its 2 + 3 = 5 and status 20.
            Assert.Equal(5m, StockData.Dec(InboundData.Scalar("SELECT SUM(PICKED_QTY) FROM wave_pick_task_detail WHERE TASK_ID = @task AND SHIPPING_ORDER_ID = @allocated", new { task, allocated })));
            Assert.Equal("20", InboundData.Scalar("SELECT TASK_STATUS FROM wave_pick_task WHERE TASK_ID = @task", new { task }));
            // The allocated order keeps the wave id; the other has none left.
            Assert.Equal(waveId, InboundData.Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @allocated", new { allocated }));
            Assert.True(string.IsNullOrEmpty(InboundData.Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @reopened", new { reopened }) as string));
        }

        /// <summary>
        /// A rule forcing the expiry date to match allocates the line whose stock has no expiry
        /// date and not the one whose stock has one.
        /// </summary>
        [Fact]
        public async Task O3_a_rule_forcing_the_empty_expiry_date_of_the_lines_allocates_the_line_whose_stock_has_none_and_not_the_one_whose_stock_has_one()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            // Forced matching on EXPIRE_DATE for the owner's rule; only Lot2 gets an expiry date.
            await data.Exec("UPDATE allocate_rule_detail SET FORCED_MATCHING = 'EXPIRE_DATE' WHERE ALLOCATE_RULE_ID = @o; UPDATE lot_attribute SET EXPIRE_DATE = '2030-01-01' WHERE LOT = @lot2",
                ("@o", data.Owner), ("@lot2", data.Lot2));
            var orderId = await data.CreateOrder(2, 3);

            // The result is not checked; only the quantities below are.
            await data.Post("AllocationAppService/AutoAllocateAsPossible", new { shippingOrderId = orderId });
            Assert.Equal((2m, 0m), (data.Line(orderId, 1, "ALLOCATED_QTY"), data.Line(orderId, 2, "ALLOCATED_QTY")));
            Assert.Equal((2m, 0m), (StockData.Dec(data.StockLine(data.Loc)["ALLOCATED_QTY"]), StockData.Dec(data.StockLine2(data.Loc)["ALLOCATED_QTY"])));
        }

        /// <summary>
        /// A handover order of two scanned waybills sums the weights of both cartons, and keeps
        /// that total after the confirm.
        /// </summary>
        [Fact]
        public async Task O15_a_handover_order_of_two_scanned_waybills_weighs_the_cartons_of_both_before_and_after_its_confirm()
        {
            var data = await OutboundData.Create(host);
            await data.HandoverFlow();
            await data.Stock(10);
            // One handover order for the carrier, used by both waybills.
            var handoverId = (string)await data.Post("HandoverOrderService/AddHandoverOrder", new { CARRIER_ID = data.Carrier, HANDOVER_STATUS = "10" });
            // Two orders of 2 and 3, with carton weights 1.5 and 2.5.
            foreach (var (n, qty, weight) in new[] { (1, 2m, 1.5m), (2, 3m, 2.5m) })
            {
                // Allocates and picks each order, sets its carrier and packs one carton with its
                // waybill.
                var orderId = await data.AllocatedOrder(qty);
                await data.Post("ShippingPickService/ConfirmPick", new { pickIds = data.Picks(orderId) });
                await data.Exec("UPDATE shipping_trade_partner SET CARRIER_ID = @c WHERE SHIPPING_ORDER_ID = @id", ("@c", data.Carrier), ("@id", orderId));
                var (carton, waybill) = ("CN" + n + data.Run, "WB" + n + data.Run);
                await data.Post("ShippingPackingService/AddPacking", new
                {
                    SHIPPING_PACKING_ID = "PL" + n + data.Run,
                    SHIPPING_ORDER_ID = orderId,
                    packingdetail = new[] { new { CARTON_NO = carton, WAYBILL_NO = waybill, SHIPPING_ORDER_ID = orderId, CARTON_WEIGHT = weight, packingdetaillist = new[] { new { SHIPPING_ORDER_ID = orderId, CARTON_NO = carton, SKU_ID = data.Sku, PACKING_QTY = qty } } } }
                });
                // Scans the waybill onto the handover order.
                Assert.Equal("Y", (string)(await data.Post("HandoverOrderService/ExecuteScanHandover", new { handoverId, waybillNo = waybill, caseNo = "" }))["IS_OK"]);
            }
            // 1.5 + 2.5 = 4.
            Assert.Equal(4m, StockData.Dec(InboundData.Scalar("SELECT TOTAL_WEIGHT FROM handover_order WHERE HANDOVER_ID = @handoverId", new { handoverId })));

            // After the confirm the total is still 4.
            Assert.Equal("Y", (string)(await data.Post("HandoverOrderService/HandoverConfirm", new { handoverId, HandoverType = "WaybillNo" }))["IS_OK"]);
            Assert.Equal(4m, StockData.Dec(InboundData.Scalar("SELECT TOTAL_WEIGHT FROM handover_order WHERE HANDOVER_ID = @handoverId", new { handoverId })));
        }

        /// <summary>
        /// An allocation leaves alone the stock pre-allocated on the same line number of another
        /// order.
        /// </summary>
        [Fact]
        public async Task O3_an_allocation_leaves_the_stock_pre_allocated_on_the_same_line_number_of_another_order()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            await data.Exec("INSERT INTO preallocate_rule (PREALLOCATE_RULE_ID, IS_ACTIVE, PREALLOCATE_LEVEL_SC) VALUES (@o, 'Y', 'BySku');" +
                            "INSERT INTO preallocate_rule_detail (PREALLOCATE_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, PACKAGE_LEVEL_SC) VALUES (@o, 1, 1, '1');" +
                            "UPDATE sku_rule SET PREALLOCATE_RULE_ID = @o WHERE OWNER_ID = @o;", ("@o", data.Owner));
            InboundData.NumberRule("SHIPPING_PREALLOCATE_DETAIL", "PA");
            // The first order reserves 6 and 2.
            var reserved = await data.CreateOrder(6, 2);
            Assert.Contains((JArray)await data.Post("PreAllocationAppService/AutoProAllocateAsPossible", new { shippingOrderId = reserved }), r => (string)r["IS_OK"] == "Y");

            // Line 1 of the other order finds only the 4 units that line 1 of the first order did not reserve.
            var orderId = await data.CreateOrder(6, 2);
            // AutoAllocate of the second order, by id string.
            await data.Post("OutboundInfoService/AutoAllocate", new { shippingorderids = orderId });
            Assert.Equal((4m, 2m), (data.Line(orderId, 1, "ALLOCATED_QTY"), data.Line(orderId, 2, "ALLOCATED_QTY")));
            Assert.Equal(4m, StockData.Dec(data.StockLine(data.Loc)["ALLOCATED_QTY"]));
        }

        /// <summary>
        /// Two containers created again by their ids keep one status history each and take the new
        /// UDF3.
        /// </summary>
        [Fact]
        public async Task O12_two_containers_created_again_by_their_ids_keep_one_status_history_each_and_take_the_new_udf3()
        {
            var data = await OutboundData.Create(host);
            var customer = "CU" + data.Run;
            await data.Exec("INSERT INTO customer (CUSTOMER_ID, CUSTOMER_NAME, PALLET_VOLUME_LIMIT, PALLET_WEIGHT_LIMIT) VALUES (@c, @c, 0, 0)", ("@c", customer));
            await InboundData.SysCodes(host.Client, "ShippingContainerStatus", 10, 25, 30, 40, 50, 60);
            var containers = new[] { "CA" + data.Run, "CB" + data.Run };
            foreach (var container in containers)
                Assert.Equal(container, (string)await data.Post("ShippingContainerService/CreateWithContainerId", new { dto = new { SHIPPING_CONTAINER_ID = container, CUSTOMER_ID = customer, CONTAINER_CREATION_MODE = "10" } }));
            // The number of status history rows after the first creation.
            var steps = Convert.ToInt32(await data.Scalar("SELECT COUNT(*) FROM shipping_container_status WHERE ORDER_ID = @c", ("@c", containers[0])));
            Assert.True(steps > 0);

            // Creating again with the same ids answers the same ids and adds UDF3.
            foreach (var container in containers)
                Assert.Equal(container, (string)await data.Post("ShippingContainerService/CreateWithContainerId", new { dto = new { SHIPPING_CONTAINER_ID = container, CUSTOMER_ID = customer, CONTAINER_CREATION_MODE = "10", SCONTAINER_UDF3 = "U" + container } }));
            foreach (var container in containers)
            {
                // The history count is unchanged and the UDF3 is stored.
                Assert.Equal(steps, Convert.ToInt32(await data.Scalar("SELECT COUNT(*) FROM shipping_container_status WHERE ORDER_ID = @c", ("@c", container))));
                Assert.Equal("U" + container, await data.Scalar("SELECT SCONTAINER_UDF3 FROM shipping_container WHERE SHIPPING_CONTAINER_ID = @c", ("@c", container)));
            }
        }

        /// <summary>
        /// A container closed with no case picked goes to 150; one closed with two cases picked
        /// goes to 12.
        /// </summary>
        [Fact]
        public async Task O12_a_container_closed_with_no_case_picked_is_zero_picked_and_one_closed_with_two_cases_picked_is_picked()
        {
            var data = await OutboundData.Create(host);
            var customer = "CU" + data.Run;
            await data.Exec("INSERT INTO customer (CUSTOMER_ID, CUSTOMER_NAME, PALLET_VOLUME_LIMIT, PALLET_WEIGHT_LIMIT) VALUES (@c, @c, 0, 0)", ("@c", customer));
            await InboundData.SysCodes(host.Client, "ShippingContainerStatus", 10, 25, 30, 40, 50, 60);
            var (zero, two) = ("CZ" + data.Run, "CT" + data.Run);
            // Creates each container and closes it with its case count; one result Y each.
            foreach (var (container, cases) in new[] { (zero, 0m), (two, 2m) })
            {
                await data.Post("ShippingContainerService/CreateWithContainerId", new { dto = new { SHIPPING_CONTAINER_ID = container, CUSTOMER_ID = customer, CONTAINER_CREATION_MODE = "10" } });
                var closed = await data.Post("ShippingContainerService/CloseContainer", new { dtos = new[] { new { SHIPPING_CONTAINER_ID = container, ACTUAL_CASE_PICK_QTY = cases } } });
                Assert.Equal("Y", (string)Assert.Single((JArray)closed)["IS_OK"]);
            }

            // Zero cases: 150; two cases: 12.
            Assert.Equal(150, Convert.ToInt32(await data.Scalar("SELECT STATUS FROM shipping_container WHERE SHIPPING_CONTAINER_ID = @c", ("@c", zero))));
            Assert.Equal(12, Convert.ToInt32(await data.Scalar("SELECT STATUS FROM shipping_container WHERE SHIPPING_CONTAINER_ID = @c", ("@c", two))));
        }

        /// <summary>
        /// Asking for two seals by id answers those two only, not the seal whose id is a prefix of
        /// one of them.
        /// </summary>
        [Fact]
        public async Task O13_two_seals_asked_for_by_their_ids_are_answered_without_the_seal_whose_id_is_part_of_one_of_them()
        {
            var data = await OutboundData.Create(host);
            // The first id is a prefix of the second.
            var (one, twelve, two) = ("Q" + data.Run + "1", "Q" + data.Run + "12", "Q" + data.Run + "2");
            Assert.True((bool)await data.Post("SealService/BatchInsert", new { SealDtos = new[] { new { SEAL_ID = one, STATUS = 10 }, new { SEAL_ID = twelve, STATUS = 10 }, new { SEAL_ID = two, STATUS = 10 } } }));

            // Asks for the second and third ids only.
            var seals = (JArray)await data.Post("SealService/GetSealEditDTOByIds", new { SealIds = twelve + "," + two });
            // Compared sorted; the answer must not include the first id.
            Assert.Equal(new[] { twelve, two }.OrderBy(id => id), seals.Select(s => (string)s["SEAL_ID"]).OrderBy(id => id));
            // Each seal answered keeps status 10.
            Assert.All(seals, s => Assert.Equal(10, (int)s["STATUS"]));
        }

        /// <summary>The pick check of two containers with nothing to stock up, one of a customer with a quote, is refused with the code's own message for each.</summary>
        [Fact]
        public async Task O12_the_pick_check_of_containers_with_nothing_to_stock_up_is_refused_also_for_a_customer_with_a_quote()
        {
            // Container status codes as in the other container tests.
            var data = await OutboundData.Create(host);
            await InboundData.SysCodes(host.Client, "ShippingContainerStatus", 10, 25, 30, 40, 50, 60);
            // One customer id holds a quote and a space, the other is plain.
            foreach (var (container, customer) in new[] { ("CQ" + data.Run, "O'Neil " + data.Run), ("CP" + data.Run, "CU" + data.Run) })
            {
                await data.Exec("INSERT INTO customer (CUSTOMER_ID, CUSTOMER_NAME, PALLET_VOLUME_LIMIT, PALLET_WEIGHT_LIMIT) VALUES (@c, @c, 0, 0)", ("@c", customer));
                await data.Post("ShippingContainerService/CreateWithContainerId", new { dto = new { SHIPPING_CONTAINER_ID = container, CUSTOMER_ID = customer, CONTAINER_CREATION_MODE = "10" } });
                // Confirming the pick of an empty container is refused with Outbound_000364.
                var result = Assert.Single((JArray)await data.Post("ShippingContainerService/BatchConfirmPick", new { dtos = new[] { new { SHIPPING_CONTAINER_ID = container } } }));
                Assert.Equal(("N", "Outbound_000364"), ((string)result["IS_OK"], (string)result["ERROR_MSG"]));
                // The customer id is stored as given.
                Assert.Equal(customer, await data.Scalar("SELECT CUSTOMER_ID FROM shipping_container WHERE SHIPPING_CONTAINER_ID = @c", ("@c", container)));
            }
        }

        /// <summary>
        /// Two container types edited by their ids take their new container number, code and
        /// quantity.
        /// </summary>
        [Fact]
        public async Task O12_two_container_types_edited_by_their_ids_take_their_new_container_number_code_and_quantity()
        {
            var data = await OutboundData.Create(host);
            foreach (var code in new[] { "BX" + data.Run, "PL" + data.Run })
                Assert.True((bool)await data.Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "ContainersType", SYS_CODE = code, SYS_CODE_DESCR_CH = "D" + code, IS_ACTIVE = "Y" }));
            var containers = new[] { "CA" + data.Run, "CB" + data.Run };
            // ID 0 creates a new type; the answer's Flag must be true.
            foreach (var container in containers)
                Assert.True((bool)(await data.Post("ShippingContainerTypeService/SaveContainerType", new { data = new { ID = 0, SHIPPING_CONTAINER_ID = container, CONTAINER_SYS_CODE = "BX" + data.Run, SCONTAINER_QTY = 2m } }))["Flag"]);
            // Reads each new type's id by its container number.
            var types = await Task.WhenAll(containers.Select(async container => (Convert.ToInt32(await data.Scalar("SELECT ID FROM shipping_container_type WHERE SHIPPING_CONTAINER_ID = @c", ("@c", container))), container)));

            // Edits each type by id with a new container number, code PL and quantity 5.
            foreach (var (typeId, container) in types)
                Assert.True((bool)(await data.Post("ShippingContainerTypeService/SaveContainerType", new { data = new { ID = typeId, SHIPPING_CONTAINER_ID = container + "X", CONTAINER_SYS_CODE = "PL" + data.Run, SCONTAINER_QTY = 5m } }))["Flag"]);
            foreach (var (typeId, container) in types)
            {
                var row = (await data.Scalar("SELECT CONCAT(SHIPPING_CONTAINER_ID, ' ', CONTAINER_SYS_CODE, ' ', CONTAINER_DESCRIPTION, ' ', FORMAT(SCONTAINER_QTY, 0)) FROM shipping_container_type WHERE ID = @id", ("@id", typeId)));
                // Container number with X, the new code, its description D plus the code, and 5.
                Assert.Equal($"{container}X PL{data.Run} DPL{data.Run} 5", row);
            }
        }

        /// <summary>
        /// A split of a part-allocated order keeps the allocated line on the order and moves the
        /// unallocated line to a new order with the next id of its own.
        /// </summary>
        [Fact]
        public async Task O1_a_part_allocated_split_keeps_the_allocated_line_on_the_order_and_moves_the_new_line_to_the_next_id_of_its_own()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var orderId = await data.AllocatedOrder(4, 15);
            // Another order whose id holds this one's id is not one of its splits.
            await data.CreateOrder(1, "X" + orderId + "-07");
            // The new order is saved from this one's header: its flow takes every source.
            await data.Exec("UPDATE owner_op_setting SET IS_SO = 'Y', IS_OMS = 'Y', IS_EDI = 'Y', IS_IMPORT = 'Y' WHERE OOPS_GUID = @o", ("@o", data.Owner));
            // Part allocated: 15.
            Assert.Equal(15, await Status(data, orderId));

            // An empty answer is success.
            Assert.Equal("", (string)await data.Post("OutboundInfoService/SplitPartAllocateOrder", new { orderIDs = orderId }));
            Assert.Equal((4m, 4m, 20m), (data.Line(orderId, 1, "ORDER_QTY"), data.Line(orderId, 1, "ALLOCATED_QTY"), data.Line(orderId, 1, "ORDER_STATUS_SC")));
            Assert.Equal((20, 4m, 4m), (await Status(data, orderId), data.Order(orderId, "TOTAL_ORDER_QTY"), data.Order(orderId, "TOTAL_ALLOCATED_QTY")));
            Assert.Equal((15m, 0m), (data.Line(orderId + "-01", 2, "ORDER_QTY"), data.Line(orderId + "-01", 2, "ALLOCATED_QTY")));
        }

        /// <summary>
        /// An equipment charged without a receivable goes to cost check and is then checked.
        /// </summary>
        [Fact]
        public async Task O14_an_equipment_charged_without_a_receivable_goes_to_cost_check_and_is_then_reviewed()
        {
            var data = await OutboundData.Create(host);
            var (orderId, equipment) = (await data.CreateOrder(1), "EQ" + data.Run);
            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("ShippingAppService/BatchSaveShippingEquipmentDetails", new
            {
                shippingEquipmentDetails = new[] { new { SHIPPING_ORDER_ID = orderId, EQUIPMENT_NO = equipment, DRIVER_NAME = "driver" } }
            }))["IS_OK"]);
            // The equipment detail's GUID, read by its number.
            var guid = (string)await data.Scalar("SELECT GUID FROM shipping_equipment_detail WHERE EQUIPMENT_NO = @e", ("@e", equipment));

            // Charging answers empty and sets status 20.
            Assert.Equal("", (string)await data.Post("OutboundInfoService/Performcharge", new { guid, invoiceNo = "INV" + data.Run }));
            Assert.Equal(20, Convert.ToInt32(await data.Scalar("SELECT EQIPMENT_STATUS FROM shipping_equipment_detail WHERE GUID = @g", ("@g", guid))));
            // The check answers Y and sets status 30.
            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("OutboundInfoService/EquipmentReview", new { equGuids = new[] { guid } }))["IS_OK"]);
            Assert.Equal(30, Convert.ToInt32(await data.Scalar("SELECT EQIPMENT_STATUS FROM shipping_equipment_detail WHERE GUID = @g", ("@g", guid))));
        }

        /// <summary>
        /// An import of two ratios for one logical warehouse stores the first and refuses the
        /// second.
        /// </summary>
        [Fact]
        public async Task O10_an_import_of_two_ratios_for_one_logical_warehouse_stores_the_first_and_refuses_the_second()
        {
            var data = await OutboundData.Create(host);
            var wh = "LW" + data.Run;
            var errors = (JArray)await data.Post("SamplingRatioService/SaveImport", new { samplingRatioList = new[] { new { LOGICAL_WH_ID = wh, SAMPLING_RATIO_COEFFICIENT = 30 }, new { LOGICAL_WH_ID = wh, SAMPLING_RATIO_COEFFICIENT = 60 } } });
            // The single error entry's last token contains Review_000628.
            Assert.Contains("Review_000628", errors.Single().Last().ToString());
            // One row for the warehouse, with coefficient 30.
            Assert.Equal("1 30", await data.Scalar("SELECT CONCAT(COUNT(*), ' ', FORMAT(MIN(SAMPLING_RATIO_COEFFICIENT), 0)) FROM sampling_ratio WHERE LOGICAL_WH_ID = @wh", ("@wh", wh)));
        }

        /// <summary>
        /// The print statistics count today's orders whose flow has a review.
        /// </summary>
        [Fact]
        public async Task O10_the_print_statistics_count_todays_orders_whose_flow_has_a_review()
        {
            var data = await OutboundData.Create(host);
            // Sets IS_REVIEW on the flow without adding the step.
            await data.Exec("UPDATE owner_op_setting SET IS_REVIEW = 'Y' WHERE OOPS_GUID = @o", ("@o", data.Owner));
            await data.CreateOrder(2, 3);
            await data.CreateOrder(1, 1);

            // isRefresh is false.
            var sum = await data.Post("ReviewService/GetOrderPrintStatistics", new { isRefresh = false });
            // Expected count computed the same way over all of today's orders, since other tests'
            // orders count too.
            var expected = Convert.ToInt32(await data.Scalar("SELECT COUNT(*) FROM shipping_order o JOIN shipping_process p ON p.ORDER_ID = o.SHIPPING_ORDER_ID " +
                "WHERE p.IS_ORDER_REVIEW = 'Y' AND o.CREATED_DATE >= CURDATE() AND o.CREATED_DATE < CURDATE() + INTERVAL 1 DAY"));
            // At least the two orders created here.
            Assert.True(expected >= 2);
            Assert.Equal(expected, (int)sum["TotalOrderQty"]);
        }

        /// <summary>
        /// An order sent with no line list is saved with its header only.
        /// </summary>
        [Fact]
        public async Task O1_an_order_sent_with_no_line_list_is_saved_as_a_new_order_with_its_header_only()
        {
            var data = await OutboundData.Create(host);
            var orderId = "SO" + data.Run;
            // A null line list, cast so the JSON carries null.
            Assert.Equal(orderId, (string)await data.Post("ShippingOrderService/CreateOrder", new { SHIPPING_ORDER_ID = orderId, OWNER_ID = data.Owner, ORDER_TYPE_SC = OutboundData.OrderType, ShippingOrderDetailList = (object[])null }));

            // Owner, status 10 and total 0.
            Assert.Equal(data.Owner + " 10 0", await data.Scalar("SELECT CONCAT(OWNER_ID, ' ', ORDER_STATUS_SC, ' ', FORMAT(TOTAL_ORDER_QTY, 0)) FROM shipping_order WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId)));
            Assert.Equal(0L, await data.Scalar("SELECT COUNT(*) FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId)));
            // No lines, and one process row.
            Assert.Equal(1L, await data.Scalar("SELECT COUNT(*) FROM shipping_process WHERE ORDER_ID = @id", ("@id", orderId)));
        }

        /// <summary>
        /// Closing every line of an order whose flow has no closed step closes the order.
        /// </summary>
        [Fact]
        public async Task O1_closing_every_line_of_an_order_whose_flow_has_no_closed_step_closes_the_order()
        {
            var data = await OutboundData.Create(host);
            // Removes step 150 from the flow before the order exists.
            await data.Exec("DELETE FROM owner_op_setting_list WHERE OOPS_GUID = @o AND EXECUTE_STEP_SC = 150", ("@o", data.Owner));
            var orderId = await data.CreateOrder(3m, 4m);

            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("ShippingService/CloseDetail", new { shippingorderid = orderId, lineids = "1,2" }))["IS_OK"]);
            // Header 150, and both lines at 150.
            Assert.Equal(150, Convert.ToInt32(await data.Scalar("SELECT ORDER_STATUS_SC FROM shipping_order WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId))));
            Assert.Equal(2L, await data.Scalar("SELECT COUNT(*) FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @id AND ORDER_STATUS_SC = 150", ("@id", orderId)));
        }
            /// <summary>
            /// A provided wave pick task is assigned by a rule whose order constraint filters on
            /// the order lines.
            /// </summary>
            [Fact]
        public async Task O7_a_provided_wave_pick_task_is_assigned_by_a_rule_whose_order_constraint_filters_on_the_order_lines()
        {
            // A wave's pick task generated and provided as in O7 above.
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var template = await data.WaveTemplate();
            var orderId = await data.CreateOrder(2, 3);
            await data.Post("OutboundInfoService/RunWave", new { waveTemplateId = template, shippingOrderIds = new[] { orderId } });
            var waveId = (string)InboundData.Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @orderId", new { orderId });
            await data.Exec("INSERT INTO generate_task_rule (GENERATE_TASK_RULE_ID, BILL_TYPE, EXCUTE_MODE) VALUES (@t, 'ShippingOrder', 'Allocated');" +
                            "INSERT INTO generate_task_rule_detail (GENERATE_TASK_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE, TASK_DIMENSION, TASK_STATUS, PICK_TASK_TYPE) VALUES (@t, 1, 1, 'Y', 'OWNER_ID', '10', 'PIECE');" +
                            "UPDATE wave_template SET GENERATE_TASK_RULE_ID = @t WHERE WAVE_TEMPLATE_ID = @t;" +
                            "UPDATE location SET ZONE_ID = @t WHERE LOC = @l; INSERT INTO area_detail (AREA_ID, LINE_ID, ZONE_ID) VALUES (@t, 1, @t)", ("@t", template), ("@l", data.Loc));
            InboundData.NumberRule("WAVE_PICK_TASK", "WT");
            await data.Post("WaveAppService/CreateWavePickTask", new { waveId });
            var task = (string)InboundData.Scalar("SELECT TASK_ID FROM wave_pick_task WHERE WAVE_ID = @waveId", new { waveId });
            Assert.Empty((JArray)await data.Post("WavePickTaskService/Distribute", new { ids = new[] { task } }));

            // A wave task rule whose order constraint asks for order lines of the owner, and a user licensed by it.
            var (rule, constraint, user) = ("TR" + data.Run, "CN" + data.Run, "U" + data.Run);
            // Order constraint on SHIPPING_ORDER_DETAIL's OWNER_ID equal to the owner.
            await data.Post("ConstraintService/CreateDetails", new { detailDtos = new[] { new { CONSTRAINT_ID = constraint, LINE_ID = 1m, TABLE_NAME_SC = "SHIPPING_ORDER_DETAIL", TABLE_FIELD = "OWNER_ID", OPERATOR = "=", VALUE = data.Owner, CONDITIONS = "AND" } } });
            // A wave-type task assign rule and its detail with that constraint.
            await data.Post("TaskAssignRuleSettingService/Create", new { TASK_ASSIGN_RULE_ID = rule, TASK_ASSIGN_RULE_NAME = rule, TASK_ASSIGN_TYPE = "Wave", IS_ACTIVE = "Y" });
            await data.Post("TaskAssignRuleSettingService/CreateDetail", new { TASK_ASSIGN_RULE_ID = rule, TASK_ASSIGN_MODE = "Assgin", IS_ACTIVE = "Y", ORDER_CONSTRAINT_ID = constraint });
            await data.Post("UserLisenseService/SaveUserLisense", new { model = new { USER_ID = user, IS_ACTIVE = "Y" } });
            await data.Post("UserLisenseService/SaveUserLisenseDetail", new { model = new { GUID = "G" + data.Run, USER_ID = user, TASK_ASSIGN_RULE_ID = rule, TASK_ASSIGN_RULE_LINE_ID = 1m, TASK_ASSIGN_SEQUENCE = 1m } });

            // Assigns by the rule.
            await data.Post("WaveAppService/AssignWavePickTask", new { ruleId = rule });
            // The task is assigned to the licensed user.
            Assert.Equal(user, InboundData.Scalar("SELECT ASSIGN_BY FROM wave_pick_task WHERE TASK_ID = @task", new { task }));
        }
    }
}
