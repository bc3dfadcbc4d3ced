/*
 * Drives customer-specific warehouse jobs end to end. Each [Fact] seeds rows with plain SQL
 * through Exec, or through other services and the OutboundData and InboundData builders, then
 * calls one job with Post or Refusal. It reads the touched tables back with Scalar and Rows and
 * compares them with expected tuples. Post hands back the job's JSON answer; Refusal expects the
 * call to fail and hands back its error text, so many facts end by repeating a call to show the
 * job now refuses it. Ids are built from Key(...) or data.Run, and most queries filter by them, so
 * facts share the database and host fixture but look only at their own rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.CustomerData;
using static SCM.WMS7.Tests.Jobs.InboundData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Customer customisation jobs (JOBS.md K1-K21) over HTTP at /api/{Service}/{Method}, one per customer family,
    /// on data from CustomerData and InboundData; effects read back with plain SQL.
    /// </summary>
    [Collection("host")]
    public class CustomerJobTests
    {
        /// <summary>
        /// The fixture shared by every class of the "host" collection. Each HTTP call here goes
        /// through its Client, while Exec, Scalar and Rows take only SQL text and parameters.
        /// </summary>
        private readonly HostFixture host;

        /// <summary>
        /// xUnit hands every class of the "host" collection the same HostFixture instance. Because
        /// the class belongs to that collection, its facts do not run in parallel with those of the
        /// collection's other classes.
        /// </summary>
        public CustomerJobTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Returns the host's answer as a JToken that callers cast to the shape they expect: bool,
        /// string, JArray or an object with IS_OK. The path is either "Service/Method", or a bare
        /// service name whose body is an ordered array of { method, args } steps, such as Init
        /// before the action.
        /// </summary>
        private Task<JToken> Post(string path, object body) => InboundData.Post(host.Client, path, body);

        /// <summary>
        /// TryPost hands back whether the call succeeded together with the raw answer text. A call
        /// that succeeds fails the fact and shows the path and text. A refused body is parsed as a
        /// JSON object, and its "error" member comes back as a string, or as null when the member
        /// is absent. Callers then compare that value with a message key, a fixed text, or an id
        /// the message must name.
        /// </summary>
        private async Task<string> Refusal(string path, object body)
        {
            var (ok, text) = await TryPost(host.Client, path, body);
            Assert.False(ok, path + " was not refused: " + text);
            return (string)JObject.Parse(text)["error"];
        }

        /// <summary>
        /// PICK_UDF1 holds the fill status as a message key. The row starts with the key for open.
        /// Type "start" must write the key for started, and type "complate" the key for done. A
        /// further "start" on a done line is refused with a key of its own, so a finished line
        /// cannot be started over.
        /// </summary>
        [Fact]
        public async Task K1_SolnoRen_a_pick_line_is_filled_from_open_to_started_to_done_and_then_refused()
        {
            var pick = Key("P");
            // Only the pick id and the status column are seeded, so the transitions below depend
            // on nothing else in the pick row.
            Exec("INSERT INTO shipping_pick_detail (PICK_ID, PICK_UDF1) VALUES (@pick, 'CustomsDeclaration_000275')", new { pick });

            await Post("SolnoRenService/UpdateFillStatus", new { pickId = pick, type = "start" });
            Assert.Equal("CustomsDeclaration_000277", Scalar("SELECT PICK_UDF1 FROM shipping_pick_detail WHERE PICK_ID = @pick", new { pick }));
            await Post("SolnoRenService/UpdateFillStatus", new { pickId = pick, type = "complate" });
            Assert.Equal("CustomsDeclaration_000272", Scalar("SELECT PICK_UDF1 FROM shipping_pick_detail WHERE PICK_ID = @pick", new { pick }));

            Assert.Equal("CustomsDeclaration_000273", await Refusal("SolnoRenService/UpdateFillStatus", new { pickId = pick, type = "start" }));
        }

        [Fact]
        public async Task K1_SolnoRen_scanning_a_picked_sku_into_two_sealed_boxes_packs_an_equal_share_in_each_on_one_load()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(5);
            var customer = "CU" + data.Run;
            Exec("INSERT INTO customer (CUSTOMER_ID, CUSTOMER_NAME, PALLET_VOLUME_LIMIT, PALLET_WEIGHT_LIMIT) VALUES (@customer, @customer, 0, 0)", new { customer });
            await data.LoadFlow();
            // Load mode "10" must exist as an active system code, and the container statuses 10 to
            // 60 are registered with SEQ_NO equal to the code. The service must answer true for
            // each. The boxes packed below come back at status 40 on a load of mode "10".
            Assert.True((bool)await Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "LoadMode", SYS_CODE = "10", IS_ACTIVE = "Y" }));
            foreach (var status in new[] { 10, 30, 40, 50, 60 })
                Assert.True((bool)await Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "ShippingContainerStatus", SYS_CODE = status.ToString(), SEQ_NO = status, IS_ACTIVE = "Y" }));
            // Numbering rules for shipping and sampling containers are in place before the first
            // box is opened by the scan.
            NumberRule("SHIPPING_CONTAINER", "SC");
            NumberRule("SAMPLING_CONTAINER", "SP");
            // The order is picked for this customer: 4 of the first SKU and 2 of the second. Its
            // trade partner row is then renamed to the same customer, so order and partner agree
            // on who is being packed for.
            var (order, _) = await data.PickedOrder(4, 2, customer);
            Exec("UPDATE shipping_trade_partner SET CUSTOMER_NAME = @customer WHERE SHIPPING_ORDER_ID = @order", new { customer, order });
            // An anonymous-type with-expression copies scan and changes only the members it names.
            // Each variant below therefore differs from the accepted scan only where it says. The
            // base scan puts 4 of the first SKU into 2 outer cartons flagged "外箱", with a
            // container weight of 1.5.
            var scan = new { customerId = customer, shippingOrderId = order, skuId = data.Sku, containerFlag = "外箱", containerWgt = 1.5m, scontainerQty = 4m, scontainerCount = 2m };

            // Declaring 3 units for the 4 picked is refused with key 270. The accepted scan of 4
            // over scontainerCount 2 then answers the ids of the boxes it opened and sealed, as a
            // JSON array of strings.
            Assert.Equal("CustomsDeclaration_000270", await Refusal("SolnoRenService/ScanAndSealingPacking", scan with { scontainerQty = 3m }));
            var boxes = ((JArray)await Post("SolnoRenService/ScanAndSealingPacking", scan)).Select(b => (string)b).ToList();

            Assert.Equal(2, boxes.Count);
            var stored = Rows("SELECT c.CUSTOMER_ID, c.CONTAINER_FLAG, c.STATUS, c.LOAD_ID, d.SKU_ID, d.SCONTAINER_QTY FROM shipping_container c JOIN shipping_container_detail d ON d.SHIPPING_CONTAINER_ID = c.SHIPPING_CONTAINER_ID"
                                + " WHERE c.SHIPPING_CONTAINER_ID IN (@a, @b) ORDER BY c.SHIPPING_CONTAINER_ID", new { a = boxes[0], b = boxes[1] });
            // Each box holds 4 / 2 = 2 units of the SKU. Each belongs to the customer, carries the
            // outer-carton flag and stands at container status 40.
            Assert.All(stored, box => Assert.Equal((customer, "外箱", 40, data.Sku, 2m), ((string)box["CUSTOMER_ID"], (string)box["CONTAINER_FLAG"], Convert.ToInt32(box["STATUS"]), (string)box["SKU_ID"], (decimal)box["SCONTAINER_QTY"])));
            Assert.Equal(2, stored.Count);
            // The load the first box sits on has LOAD_MODE "10", the one mode registered above.
            // The next assertion shows that the second box shares that load.
            Assert.Equal("10", Scalar("SELECT LOAD_MODE FROM load_order WHERE LOAD_ID = @load", new { load = stored[0]["LOAD_ID"] }));
            Assert.Equal(stored[0]["LOAD_ID"], stored[1]["LOAD_ID"]);

            // Another customer's order, with no load grouping configured (SYS-Solnoren-10010), is packed on a load of its own.
            var other = customer + "B";
            Exec("INSERT INTO customer (CUSTOMER_ID, CUSTOMER_NAME, PALLET_VOLUME_LIMIT, PALLET_WEIGHT_LIMIT) VALUES (@other, @other, 0, 0)", new { other });
            var (second, _) = await data.PickedOrder(1, 1, other);
            Exec("UPDATE shipping_trade_partner SET CUSTOMER_NAME = @other WHERE SHIPPING_ORDER_ID = @second", new { other, second });
            // With scontainerQty and scontainerCount both 1, the scan yields a single box.
            // Assert.Single checks that before the box id is used to read the load.
            var box = (string)Assert.Single((JArray)await Post("SolnoRenService/ScanAndSealingPacking", scan with { customerId = other, shippingOrderId = second, scontainerQty = 1m, scontainerCount = 1m }));
            Assert.NotEqual(stored[0]["LOAD_ID"], Scalar("SELECT LOAD_ID FROM shipping_container WHERE SHIPPING_CONTAINER_ID = @box", new { box }));
        }

        [Fact]
        public async Task K1_SolnoRen_auto_waving_refuses_a_zone_without_locations_an_unknown_template_and_one_that_stocks_up()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(5);
            var template = await data.WaveTemplate("ORDER");
            var zone = "Z" + data.Run;
            // Both auto-waving facts set ROW_VERSION "V1" and a WAVE_GENERATE_TIME on the
            // template. Here the time is "50", which the third call refuses; the next fact uses
            // "60", which the job accepts. The stock's one location is moved into a zone named
            // after the run.
            Exec("UPDATE location SET ZONE_ID = @zone WHERE LOC = @loc; UPDATE wave_template SET ROW_VERSION = 'V1', WAVE_GENERATE_TIME = '50' WHERE WAVE_TEMPLATE_ID = @template", new { zone, loc = data.Loc, template });
            const string job = "AutoGeneratingWaveOrderAndStockup/Execute";

            // Each of the three calls differs from the valid template-and-zone pair in a single
            // way: first an unknown zone, which the message names, then an unknown template, then
            // the known pair whose generate time the job rejects.
            Assert.Contains("X" + zone, await Refusal(job, new { WAVE_TEMPLATE = template, ZONE_ID = "X" + zone }));
            Assert.Equal("请配置波次模板(新)", await Refusal(job, new { WAVE_TEMPLATE = "X" + template, ZONE_ID = zone }));
            Assert.Equal("请配置波次生成时机为: 只组播不备货的波次模板", await Refusal(job, new { WAVE_TEMPLATE = template, ZONE_ID = zone }));
        }

        [Fact]
        public async Task K1_SolnoRen_auto_waving_makes_the_templates_wave_of_two_orders_and_stocks_it_up_then_refuses_the_busy_zone()
        {
            var data = await OutboundData.Create(host);
            await data.StockupFlow();
            await data.Stock(10);
            var template = await data.WaveTemplate("ORDER");
            await data.TemplateRun(template);
            var zone = "Z" + data.Run;
            // Generate time "60" is the value this job accepts. ROW_VERSION "V1" is set as in the
            // refusal fact, and data.Loc again becomes the zone's only location.
            Exec("UPDATE location SET ZONE_ID = @zone WHERE LOC = @loc; UPDATE wave_template SET ROW_VERSION = 'V1', WAVE_GENERATE_TIME = '60' WHERE WAVE_TEMPLATE_ID = @template", new { zone, loc = data.Loc, template });
            // Two orders of two lines each, 4 and 3, then 2 and 1, of the first and second SKU.
            // Stock(10) above covers both orders' demand of each SKU: 4 + 2 = 6 and 3 + 1 = 4.
            var orders = new[] { await data.CreateOrder(4, 3), await data.CreateOrder(2, 1) };
            const string job = "AutoGeneratingWaveOrderAndStockup/Execute";

            await Post(job, new { WAVE_TEMPLATE = template, ZONE_ID = zone });

            // The template was created for this run, so the one wave the job made from it can be
            // found by template id alone.
            var waveId = (string)Scalar("SELECT WAVE_ID FROM wave WHERE WAVE_TEMPLATE_ID = @template", new { template });
            // The join also requires each order's own WAVE_ID to point back at the wave with
            // IS_WAVE "Y", so a wave line without the order-side link would not count.
            // orders.Order() sorts the expected ids to compare them with the ORDER BY result.
            Assert.Equal(orders.Order(), Rows("SELECT d.SHIPPING_ORDER_ID FROM wave_detail d JOIN shipping_order o ON o.SHIPPING_ORDER_ID = d.SHIPPING_ORDER_ID AND o.WAVE_ID = d.WAVE_ID AND o.IS_WAVE = 'Y'"
                                     + " WHERE d.WAVE_ID = @waveId ORDER BY d.SHIPPING_ORDER_ID", new { waveId }).Select(r => (string)r["SHIPPING_ORDER_ID"]));
            var stocked = Rows("SELECT SHIPPING_ORDER_ID, SKU_ID, LOT, LOC, STOCKUP_QTY FROM shipping_stockup_detail WHERE WAVE_ID = @waveId", new { waveId });
            // One stock-up row per order line, each for the line's full quantity from the lot the
            // builder stocked: 4 and 3 for the first order, 2 and 1 for the second. Both sides are
            // sorted by their ToString text, so the order of rows does not matter.
            Assert.Equal(new[] { (orders[0], data.Sku, data.Lot, 4m), (orders[0], data.Sku2, data.Lot2, 3m), (orders[1], data.Sku, data.Lot, 2m), (orders[1], data.Sku2, data.Lot2, 1m) }.OrderBy(r => r.ToString()),
                stocked.Select(r => ((string)r["SHIPPING_ORDER_ID"], (string)r["SKU_ID"], (string)r["LOT"], (decimal)r["STOCKUP_QTY"])).OrderBy(r => r.ToString()));
            // All four rows take their goods from data.Loc, the only location put into the zone.
            Assert.All(stocked, r => Assert.Equal(data.Loc, r["LOC"]));
            // The first order's own lines carry the same stock-up quantities, 4 and 3, read
            // through data.Line by line number.
            Assert.Equal(new[] { 4m, 3m }, new[] { 1m, 2m }.Select(line => data.Line(orders[0], line, "STOCKUP_QTY")));
            // For each order, the step records 200 and 80 both read 30 once the job has waved and
            // stocked it.
            Assert.All(orders, order => Assert.Equal((30, 30), (data.Step(order, 200), data.Step(order, 80))));

            // The zone now has a wave being stocked up.
            Assert.Equal("储区" + zone + " 下存在拣货中的波次单", await Refusal(job, new { WAVE_TEMPLATE = template, ZONE_ID = zone }));
        }

        [Fact]
        public async Task K1_SolnoRen_a_maintenance_plan_import_naming_one_new_plan_on_two_rows_stores_the_plan_once_with_one_row_per_status()
        {
            await SysCodes(host.Client, "MaintenancePlanStatus", 10, 20);
            var plan = Key("MP");
            // The count is read rather than assumed to be 2, since the status type may hold more
            // codes than 10 and 20 in the shared database. The plan must get one status row per
            // code, whatever that count is.
            var statuses = Convert.ToInt32(Scalar("SELECT COUNT(*) FROM sys_code_detail WHERE SYS_CODE_TYPE = 'MaintenancePlanStatus'"));

            // Both import rows name the same new plan id. An empty answer array means no row was
            // reported as failed.
            var result = await Post("MaintenancePlanCustomService/SaveImportMaintenancePlan", new { ImporData = new[] { new { MAINTENANCE_PLAN_ID = plan }, new { MAINTENANCE_PLAN_ID = plan } } });

            Assert.Empty((JArray)result);
            // Scalar finds the plan's header row with MP_STATUS_SC 10.
            Assert.Equal(10, Convert.ToInt32(Scalar("SELECT MP_STATUS_SC FROM tt_valvatra_maintenance_plan WHERE MAINTENANCE_PLAN_ID = @plan", new { plan })));
            var rows = Rows("SELECT STATUS FROM maintenance_plan_status WHERE MAINTENANCE_PLAN_ID = @plan", new { plan });
            // The plan gets one status row per code, and the codes are all distinct. With only
            // codes 10 and 20, that is 2 rows, where storing the plan once per import row would
            // have given 4.
            Assert.Equal(statuses, rows.Count);
            Assert.Equal(statuses, rows.Select(r => Convert.ToInt32(r["STATUS"])).Distinct().Count());
        }

        [Fact]
        public async Task K2_Lorrovex_fqc_check_confirms_a_weighed_case_and_its_tally_work_order_once()
        {
            // WeighedTallyWorkOrder(5) gives the work order id and the GUID of its weighed case,
            // which the confirm names as guid.
            var (order, plan) = WeighedTallyWorkOrder(5);

            await Post("LorrovexService/FqcCheckConfirm", new { workOrderId = order, guid = plan });

            // One confirm moves the case, the order's detail line and the order header all to
            // WORK_STATUS 60, and records admin as FQC_BY on the case.
            Assert.Equal(60, Convert.ToInt32(Scalar("SELECT WORK_STATUS FROM tally_work_packing_plan WHERE GUID = @plan", new { plan })));
            Assert.Equal("admin", Scalar("SELECT FQC_BY FROM tally_work_packing_plan WHERE GUID = @plan", new { plan }));
            Assert.Equal(60, Convert.ToInt32(Scalar("SELECT WORK_STATUS FROM tally_work_order_detail WHERE WORK_ORDER_ID = @order", new { order })));
            Assert.Equal(60, Convert.ToInt32(Scalar("SELECT WORK_STATUS FROM tally_work_order WHERE WORK_ORDER_ID = @order", new { order })));
            // Confirming the same case again is refused with an error naming NotBeenWeighed, so
            // the case cannot be confirmed twice.
            Assert.Contains("NotBeenWeighed", await Refusal("LorrovexService/FqcCheckConfirm", new { workOrderId = order, guid = plan }));
        }

        [Fact]
        public async Task K3_DALBEDEX_the_shipping_cost_of_each_shipped_line_is_stored_at_its_rate_once()
        {
            // The order has two shipped lines priced by material rate. The cost run selects by
            // that order type in the "|"-separated form, product type "CP", and a date window from
            // two days ago to tomorrow.
            var (order, orderType) = ShippedOrderWithMaterialRates();
            var create = new { ORDRE_TYPE = "ShippingOrderType|" + orderType + "|T", PRODUCT_TYPE = "CP", START_DATE = DateTime.Today.AddDays(-2), END_DATE = DateTime.Today.AddDays(1) };

            // An empty string is the job's success answer. The second run below answers a message
            // in the same way instead of being refused.
            Assert.Equal("", (string)await Post("DALBEDEXService/SaveSkuMaterialCostCreate", create));

            var costs = Rows("SELECT WMS_LINE_ID, COST_TYPE, UNIT_PRICE, TOTAL_GROSS_WEIGHT_TON, AMOUNT_PRICE, COST_STATUS FROM sku_material_cost WHERE WMS_ORDER_ID = @order ORDER BY WMS_LINE_ID", new { order });
            Assert.Equal(2, costs.Count);
            // The amount is unit price times gross weight in tons. For the "整托" line that is 100 ×
            // 1 = 100, and the "散装" line below gives 80 × 1 = 80. The first line's cost starts at
            // status "10".
            Assert.Equal(("整托", 100m, 1m, 100m, "10"), ((string)costs[0]["COST_TYPE"], (decimal)costs[0]["UNIT_PRICE"], (decimal)costs[0]["TOTAL_GROSS_WEIGHT_TON"], (decimal)costs[0]["AMOUNT_PRICE"], (string)costs[0]["COST_STATUS"]));
            Assert.Equal(("散装", 80m, 1m, 80m), ((string)costs[1]["COST_TYPE"], (decimal)costs[1]["UNIT_PRICE"], (decimal)costs[1]["TOTAL_GROSS_WEIGHT_TON"], (decimal)costs[1]["AMOUNT_PRICE"]));
            // Both costed lines now carry SOD_UDF12 "Y". A second run over the same window finds
            // no qualifying line and answers with that message.
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM shipping_detail_udf WHERE SHIPPING_ORDER_ID = @order AND SOD_UDF12 = 'Y'", new { order }));
            Assert.Equal("未获取到满足条件的明细", (string)await Post("DALBEDEXService/SaveSkuMaterialCostCreate", create));
        }

        [Fact]
        public async Task K3_DALBEDEX_receiving_by_pallet_receives_the_line_on_each_pallet_and_answers_its_putaway_location()
        {
            var goods = NewGoodsOfTwo();
            PutawayRule(goods);
            ReceivedIntoPutaway(goods);
            var (first, second) = (Key("LA"), Key("LB"));
            // One manual PO receipt of two lines: 4 of the first SKU on pallet first and 3 of the
            // second SKU on pallet second. CreateReceiptAsPossible answers one result, whose
            // DATA_ID is the new receipt id.
            var receipt = (string)Assert.Single((JArray)await Post("ReceiptAppService/CreateReceiptAsPossible", new { editDTOs = new[] { new { OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual",
                ReceiptDetailList = new[] { new { SKU_ID = goods.Sku, EXPECTED_QTY = 4m, UOM_ID = "EA", LPN_ID = first }, new { SKU_ID = goods.Sku2, EXPECTED_QTY = 3m, UOM_ID = "EA", LPN_ID = second } } } } }))["DATA_ID"];

            // Receiving each whole pallet answers goods.Loc, the putaway location the rule points
            // to. The stock itself is received at goods.Dock, as the history rows below show.
            Assert.Equal(goods.Loc, (string)await Post("DALBEDEXService/ReceivingReceiptLpnDetail", new { LPN = first, Qty = 4m, RECRIPT_TYPE = "3" }));
            Assert.Equal(goods.Loc, (string)await Post("DALBEDEXService/ReceivingReceiptLpnDetail", new { LPN = second, Qty = 3m, RECRIPT_TYPE = "3" }));

            var lines = Rows("SELECT d.RECEIVED_QTY, d.RECEIPT_STATUS_SC, h.LPN_ID, h.LOC FROM receipt_detail d JOIN receipt_detail_history h ON h.RECEIPT_ID = d.RECEIPT_ID AND h.RECEIPT_LINE_ID = d.LINE_ID WHERE d.RECEIPT_ID = @receipt ORDER BY d.LINE_ID", new { receipt });
            // Both lines are fully received at status 40. Each history row names its own pallet
            // and the dock.
            Assert.Equal(new[] { (4m, 40, first, goods.Dock), (3m, 40, second, goods.Dock) }, lines.ConvertAll(l => ((decimal)l["RECEIVED_QTY"], Convert.ToInt32(l["RECEIPT_STATUS_SC"]), (string)l["LPN_ID"], (string)l["LOC"])));
            // Each received pallet leaves one putaway detail at status 10, two in all for the
            // receipt.
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM putaway_detail WHERE RECEIPT_ID = @receipt AND PT_STATUS_SC = 10", new { receipt }));
            // The first pallet has nothing left to receive, so scanning it again is refused with
            // the job's not-found text.
            Assert.Equal("未找到需要收货的明细", await Refusal("DALBEDEXService/ReceivingReceiptLpnDetail", new { LPN = first, Qty = 4m, RECRIPT_TYPE = "3" }));
        }

        [Fact]
        public async Task K3_DALBEDEX_a_returned_pallet_split_over_two_lines_receives_on_each_line_only_its_share()
        {
            var goods = NewGoodsOfTwo(palletized: false);
            PutawayRule(goods);
            ReceivedIntoPutaway(goods);
            var receipt = NewReceipt(goods, status: 35, expected: 2m, palletized: false);
            AddReceiptLine(receipt, goods, 2, 3m);
            // Both lines are put at 35 and made their own original line, with their expected
            // quantity as original quantity.
            Exec("UPDATE receipt_detail SET RECEIPT_STATUS_SC = 35, ORIGINAL_LINE_ID = LINE_ID, ORIGINAL_QTY = EXPECTED_QTY WHERE RECEIPT_ID = @receipt", new { receipt });
            // Each line gets a bare lot row before the pallet is received.
            Exec("INSERT INTO receipt_detail_lot (RECEIPT_ID, LINE_ID) VALUES (@receipt, 1), (@receipt, 2)", new { receipt });
            // The returned pallet: 4 of the first SKU, lot attribute 01 "F1", in the test
            // warehouse.
            var pallet = new { LPN_ID = Key("LR"), OWNER_ID = goods.Owner, SKU_ID = goods.Sku, SKU_NAME = goods.Sku, QTY = 4m, LOT_ATTR01 = "F1", WH_ID = Warehouse };
            var receiving = new { rework_Lot_Transfer = pallet, receiptID = receipt, loc = goods.Dock };

            Assert.Equal("", (string)await Post("DALBEDEXService/ReturnReceiptReceving", receiving));

            var lines = Rows("SELECT RECEIPT_LINE_ID, SUM(RECEIVED_QTY) AS QTY FROM receipt_detail_history WHERE RECEIPT_ID = @receipt GROUP BY RECEIPT_LINE_ID ORDER BY RECEIPT_LINE_ID", new { receipt });
            Assert.Equal(new[] { (1m, 2m), (2m, 2m) }, lines.ConvertAll(l => (Convert.ToDecimal(l["RECEIPT_LINE_ID"]), (decimal)l["QTY"])));
            // The pallet's stock sums to the 4 received, not to 8, so the split did not
            // double-book the pallet.
            Assert.Equal(4m, Convert.ToDecimal(Scalar("SELECT SUM(INV_QTY) FROM inv_lot_loc_lpn_case WHERE LPN_ID = @lpn", new { lpn = pallet.LPN_ID })));
            // Receiving the same pallet onto the receipt again is refused with the job's repeat
            // text.
            Assert.Equal("该托盘已进行过收货，请不要重复收货", await Refusal("DALBEDEXService/ReturnReceiptReceving", receiving));
        }

        [Fact]
        public async Task K3_DALBEDEX_a_quality_notice_lists_the_received_lots_of_its_period_and_its_confirm_transfers_them_to_qc()
        {
            var goods = NewGoodsOfTwo(palletized: false);
            // Three received lots of the first SKU with produce dates in the same month, earliest
            // first, holding 4, 3 and 2.
            await QualityLots(host.Client, goods, (new DateTime(2026, 12, 1), 4m), (new DateTime(2026, 12, 5), 3m), (new DateTime(2026, 12, 20), 2m));
            await SysCodes(host.Client, "TransferStatus", 10, 20, 60, 150);
            NumberRule("INV_TRANSFER", "TF");
            // Both quality services are called by their full type name. Each is sent a script:
            // Init with the notice or its id, then the action.
            const string service = "SCM.WMS7.Service.CustomsDeclaration.DALBEDEX.";
            var id = Key("QA");
            var notice = new { QUALITY_ID = id, ORDER_TYPE = "QT", FACTORY = "F1", PRODUCTION_TEAM = "T1", MACHINE_NUMBER = "M1", ORDER_STATUS_SC = "10", QUALITY_STATUS_SC = "10", NOTICE_DATE = DateTime.Today,
                SKU_ID = goods.Sku, PRODUCE_DATE = new DateTime(2026, 12, 1), START_DATE = new DateTime(2026, 12, 8), END_DATE = new DateTime(2026, 12, 12) };
            // Confirm builds a fresh two-step script each time, so the identical confirm can be
            // sent a second time to be refused.
            object[] Confirm() => new object[] { new { method = "Init", args = new { id } }, new { method = "ConfirmAsPossible" } };

            await Post(service + "QualityAppService", new object[] { new { method = "Init", args = new { order = notice } }, new { method = "CreateAsPossible" } });
            await Post(service + "QualityConfirmAppService", Confirm());

            // After the confirm, the notice keeps its type "QT" and stands at order status "20".
            Assert.Equal(("QT", "20"), ((string)Scalar("SELECT ORDER_TYPE FROM tt_dalbedex_quality WHERE QUALITY_ID = @id", new { id }), (string)Scalar("SELECT ORDER_STATUS_SC FROM tt_dalbedex_quality WHERE QUALITY_ID = @id", new { id })));
            var lines = Rows("SELECT INV_CODE, PRODUCTION_TEAM, MACHINE_NUMBER, LPN_SKU_START_DATE, TRANSFER_QTY, ORDER_STATUS_SC FROM tt_dalbedex_quality_detail WHERE QUALITY_ID = @id ORDER BY LINE_ID", new { id });
            // Only the two earlier lots, of 4 and 3, become notice lines. The latest lot of 2 is
            // left out. The lines are sorted by lot date before comparing.
            Assert.Equal(new[] { (new DateTime(2026, 12, 1), 4m), (new DateTime(2026, 12, 5), 3m) }, lines.Select(l => ((DateTime)l["LPN_SKU_START_DATE"], (decimal)l["TRANSFER_QTY"])).OrderBy(l => l.Item1));
            // Each line copies the notice's factory as INV_CODE, along with its team and machine,
            // and stands at "20" like the header.
            Assert.All(lines, l => Assert.Equal(("F1", "T1", "M1", "20"), ((string)l["INV_CODE"], (string)l["PRODUCTION_TEAM"], (string)l["MACHINE_NUMBER"], (string)l["ORDER_STATUS_SC"])));
            var stock = Rows("SELECT a.LOT_ATTR06, a.SKU_PROPERTY, SUM(s.INV_QTY) AS QTY FROM inv_lot_loc_lpn_case s JOIN lot_attribute a ON a.LOT = s.LOT WHERE s.OWNER_ID = @o AND s.INV_QTY > 0 GROUP BY a.LOT_ATTR06, a.SKU_PROPERTY ORDER BY a.LOT_ATTR06", new { o = goods.Owner });
            // Stock grouped by lot date and SKU property: the two listed lots now read "QC" for
            // their full 4 and 3, while the latest lot stays "OK" with its 2.
            Assert.Equal(new[] { ("2026-12-01", "QC", 4m), ("2026-12-05", "QC", 3m), ("2026-12-20", "OK", 2m) }, stock.Select(r => ((string)r["LOT_ATTR06"], (string)r["SKU_PROPERTY"], (decimal)r["QTY"])));
            // The owner's single inventory transfer, which Scalar reads, stands at status 60.
            Assert.Equal(60, Convert.ToInt32(Scalar("SELECT TRANSFER_STATUS_SC FROM inv_transfer WHERE OWNER_ID = @o", new { o = goods.Owner })));
            // A second confirm is refused, because the notice is no longer open.
            Assert.Equal("质检通知单不是开放状态不能确认", await Refusal(service + "QualityConfirmAppService", Confirm()));
        }

        [Fact]
        public async Task K4_Garbetro_the_totes_of_a_consolidation_location_are_flagged_done_only_once_all_its_customers_are_completed()
        {
            var key = Key("");
            var loc = "LC" + key;
            // One customer consolidation entry for the location at STATUS 0, plus two containers
            // there: one at status 30 and one at 10.
            Exec("INSERT INTO wave_pick_task_customer_loc_cg (GUID, LOC_CONVERGE, STATUS) VALUES (@key, @loc, 0)", new { key, loc });
            Exec("INSERT INTO shipping_container (SHIPPING_CONTAINER_ID, LOC_CONVERGE, STATUS) VALUES (@picked, @loc, 30), (@open, @loc, 10)", new { picked = "A" + key, open = "B" + key, loc });

            // While a customer entry of the location is still 0, the job is refused with a message
            // naming the location, and no container is flagged.
            Assert.Contains(loc, await Refusal("GarbetroService/CalcShippingContainerCustomerLocConvergeCompletedFlag", new { locConverge = loc }));
            Assert.Null(Scalar("SELECT SCONTAINER_UDF7 FROM shipping_container WHERE SHIPPING_CONTAINER_ID = @id", new { id = "A" + key }));

            // With the entry set to 1, the job passes and flags SCONTAINER_UDF7 "Y" on the status
            // 30 container only. The status 10 container stays unflagged, as the last assertion
            // shows.
            Exec("UPDATE wave_pick_task_customer_loc_cg SET STATUS = 1 WHERE GUID = @key", new { key });
            await Post("GarbetroService/CalcShippingContainerCustomerLocConvergeCompletedFlag", new { locConverge = loc });
            Assert.Equal("Y", Scalar("SELECT SCONTAINER_UDF7 FROM shipping_container WHERE SHIPPING_CONTAINER_ID = @id", new { id = "A" + key }));
            Assert.Null(Scalar("SELECT SCONTAINER_UDF7 FROM shipping_container WHERE SHIPPING_CONTAINER_ID = @id", new { id = "B" + key }));
        }

        [Fact]
        public async Task K4_Garbetro_a_case_pick_of_two_case_lines_picks_each_into_a_container_and_the_order_once()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(100);
            var customer = "CU" + data.Run;
            Exec("INSERT INTO customer (CUSTOMER_ID, CUSTOMER_NAME, PALLET_VOLUME_LIMIT, PALLET_WEIGHT_LIMIT) VALUES (@customer, @customer, 0, 0)", new { customer });
            // Container statuses 10 to 60, including 25, and a container numbering rule are set up
            // before the case pick opens its containers.
            await SysCodes(host.Client, "ShippingContainerStatus", 10, 25, 30, 40, 50, 60);
            NumberRule("SHIPPING_CONTAINER", "SC");
            // An order of 2 and 3 cases (of 10 each), its lines imported by case, allocated.
            var order = Key("SO");
            // The order is created with no lines; they come from the case import below.
            await Post("ShippingOrderService/CreateOrder", new { SHIPPING_ORDER_ID = order, OWNER_ID = data.Owner, ORDER_TYPE_SC = OutboundData.OrderType, CUSTOMER_ID = customer, ShippingOrderDetailList = new object[0] });
            // The import takes each line as an object with a "$type" member naming
            // ShippingOrderDetailEditDTO, the way Json.NET marks an object's type. A Dictionary
            // carries it because a C# anonymous type cannot have a member named "$type".
            object CaseLine(string sku, decimal cases) => new Dictionary<string, object> { ["$type"] = "ShippingOrderDetailEditDTO", ["OWNER_ID"] = data.Owner, ["SKU_ID"] = sku, ["ORDER_QTY"] = cases, ["UOM_ID"] = "CS" };
            await Post("OutboundInfoService/SaveImportShippingOrderDetail", new { id = order, operation = "add", objectList = new[] { CaseLine(data.Sku, 2), CaseLine(data.Sku2, 3) } });
            // At least one allocation result must be "Y"; the rest of the answer is not checked.
            Assert.Contains((JArray)await Post("AllocationAppService/AutoAllocateAsPossible", new { shippingOrderId = order }), r => (string)r["IS_OK"] == "Y");

            // A pick entry whose search names no order is answered with ERROR_MSG key 080 in the
            // body, not with a refusal.
            Assert.Equal("CustomsDeclaration_000080", (string)(await Post("GarbetroService/BatchCasePick", new { pickDatas = new[] { new { SearchDto = new { }, SaveDto = new { } } } }))["ERROR_MSG"]);
            var picked = await Post("GarbetroService/BatchCasePick", new { pickDatas = new[] { new { SearchDto = new { SHIPPING_ORDER_ID = order }, SaveDto = new { } } } });

            // EXEC_RESULT "Y", and ID lists two containers separated by commas, one per case line.
            Assert.Equal(("Y", 2), ((string)picked["EXEC_RESULT"], ((string)picked["ID"]).Split(',').Length));
            // 2 cases × 10 + 3 cases × 10 = 50 units picked, nothing left allocated, and the order
            // at status 30.
            Assert.Equal((50m, 0m, 30m), (data.Order(order, "TOTAL_PICKED_QTY"), data.Order(order, "TOTAL_ALLOCATED_QTY"), data.Order(order, "ORDER_STATUS_SC")));
            var lines = Rows("SELECT PICKED_QTY, ALLOCATED_QTY, ORDER_STATUS_SC FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @order ORDER BY LINE_ID", new { order });
            // Per line: 20 and 30 units picked, none allocated, both at 30. So ORDER_QTY imported
            // with UOM "CS" was turned into units of 10 a case.
            Assert.Equal(new[] { (20m, 0m, 30), (30m, 0m, 30) }, lines.Select(l => ((decimal)l["PICKED_QTY"], (decimal)l["ALLOCATED_QTY"], Convert.ToInt32(l["ORDER_STATUS_SC"]))));
        }

        [Fact]
        public async Task K5_Solviria_a_grid_port_no_pick_task_of_the_wave_holds_is_released()
        {
            var key = Key("");
            // A grid port at status 20, and the wave's customer split row, which points at that
            // port.
            Exec("INSERT INTO grid_port (GUID, GRID_PORT_ID, STATUS) VALUES (@key, @port, 20)", new { key, port = "G" + key });
            Exec("INSERT INTO wave_pick_task_customer_split (GUID, WAVE_ID, GRID_PORT_ID, CUSTOMER_ID) VALUES (@key, @wave, @port, 'C')", new { key, wave = "W" + key, port = "G" + key });

            await Post("SolviriaService/ReleaseGridPort", new { waveId = "W" + key, gridPortId = "G" + key });

            // The release puts the port back to 10 and marks the split row's WPTCS_UDF1 "Y".
            Assert.Equal(10, Convert.ToInt32(Scalar("SELECT STATUS FROM grid_port WHERE GUID = @key", new { key })));
            Assert.Equal("Y", Scalar("SELECT WPTCS_UDF1 FROM wave_pick_task_customer_split WHERE GUID = @key", new { key }));
        }

        [Fact]
        public async Task K6_LF_produced_tc_qr_labels_get_their_work_order_and_time_and_reworked_ones_their_rework_time()
        {
            var key = Key("");
            var (fresh, reworked) = ("Q" + key, "R" + key);
            // Two labels of one SKU: a fresh one with no work time, and a reworked one that
            // already has a work time.
            Exec("INSERT INTO sku_tc_qr (QR_NUMBER, SKU_ID, LINE_ID, WORK_TIME) VALUES (@fresh, @sku, 1, NULL), (@reworked, @sku, 2, '2025-12-01 00:00:00')",
                new { fresh, reworked, sku = "S" + key });
            // "GLOBAL" is the code's own id for the user's warehouse (a named one is looked up in the role service; SuiteJobTests covers that path).
            object Update(object reworkTimes) => new
            {
                whgid = "GLOBAL", orderId = "MO" + key, prodLine = "L1", serialNoList = new[] { fresh, reworked },
                serialProDateDic = new Dictionary<string, DateTime> { [fresh] = new DateTime(2026, 1, 2, 3, 4, 5) }, serialDatas = new object[0], serialReworkTimeDic = reworkTimes
            };

            // With no rework time for the label that already has a work time, the whole call is
            // refused and the message names that label. The fresh label is left without a work
            // time as well.
            Assert.Contains(reworked, await Refusal("LFService/UpdateSkuTcQr", Update(new Dictionary<string, DateTime>())));
            Assert.Null(Scalar("SELECT WORK_TIME FROM sku_tc_qr WHERE QR_NUMBER = @fresh", new { fresh }));

            await Post("LFService/UpdateSkuTcQr", Update(new Dictionary<string, DateTime> { [reworked] = new DateTime(2026, 1, 3) }));
            // With the rework time given, the fresh label takes the production date as WORK_TIME
            // text in "yyyy-MM-dd HH:mm:ss" form, the order as PRODUCTION_NUMBER, line "L1" and
            // state "W".
            var label = Rows("SELECT WORK_TIME, PRODUCTION_NUMBER, LINE, STATE FROM sku_tc_qr WHERE QR_NUMBER = @fresh", new { fresh })[0];
            Assert.Equal("2026-01-02 03:04:05", label["WORK_TIME"]);
            Assert.Equal("MO" + key, label["PRODUCTION_NUMBER"]);
            Assert.Equal("L1", label["LINE"]);
            Assert.Equal("W", label["STATE"]);
            // The reworked label gets the given rework date, at midnight, as REWORK_TIME text.
            Assert.Equal("2026-01-03 00:00:00", Scalar("SELECT REWORK_TIME FROM sku_tc_qr WHERE QR_NUMBER = @reworked", new { reworked }));
        }

        [Fact]
        public async Task K7_QUARETOR_a_consolidation_location_hold_is_released_only_once_its_wave_is_sown()
        {
            var key = Key("");
            var (loc, wave, pick) = ("LC" + key, "W" + key, "P" + key);
            Exec("INSERT INTO location_converge (LOC_CONVERGE, LOC_UDF2) VALUES (@loc, @wave)", new { loc, wave });
            Exec("INSERT INTO shipping_order (SHIPPING_ORDER_ID, WAVE_ID) VALUES (@order, @wave)", new { order = "SO" + key, wave });
            // The wave's order has one small-item pick ("小件") with 5 picked and 3 sown, so 2 units
            // are still unsown.
            Exec("INSERT INTO shipping_pick_detail (PICK_ID, SHIPPING_ORDER_ID, ORDER_STATUS_SC, PICKED_QTY, SOWING_QTY, PICK_UDF1) VALUES (@pick, @order, 30, 5, 3, '小件')",
                new { pick, order = "SO" + key });

            // The unsown units block the release. The refusal names the wave, and the location
            // keeps the wave in LOC_UDF2.
            Assert.Contains(wave, await Refusal("QUARETORService/ReleaseLocConvergeHoldByWave", new { locConverge = loc }));
            Assert.Equal(wave, Scalar("SELECT LOC_UDF2 FROM location_converge WHERE LOC_CONVERGE = @loc", new { loc }));

            // Sown now equals picked (5 = 5), and the release clears LOC_UDF2.
            Exec("UPDATE shipping_pick_detail SET SOWING_QTY = 5 WHERE PICK_ID = @pick", new { pick });
            await Post("QUARETORService/ReleaseLocConvergeHoldByWave", new { locConverge = loc });
            Assert.Null(Scalar("SELECT LOC_UDF2 FROM location_converge WHERE LOC_CONVERGE = @loc", new { loc }));
        }

        [Fact]
        public async Task K7_QUARETOR_receiving_a_transfers_cartons_by_sku_receives_each_line_and_brings_the_receipt_header_along()
        {
            var goods = NewGoodsOfTwo(palletized: false);
            // Arrived gives a receipt of 6 of the first SKU and 4 of the second, arrived and ready
            // to receive.
            var receipt = await Arrived(host.Client, goods, (goods.Sku, 6m), (goods.Sku2, 4m));
            // The appointment rows name carton CA for 6 of the first SKU and carton CB for 4 of
            // the second, in APPOINTMENT_UDF2, UDF4 and UDF6.
            await Post("ReceiptAppointmentDetailService/Create", new { datas = new[] { new { RECEIPT_ID = receipt, APPOINTMENT_UDF2 = "CA", APPOINTMENT_UDF4 = goods.Sku, APPOINTMENT_UDF6 = "6" },
                new { RECEIPT_ID = receipt, APPOINTMENT_UDF2 = "CB", APPOINTMENT_UDF4 = goods.Sku2, APPOINTMENT_UDF6 = "4" } } });

            // 4 of the first SKU's 6 go into CA, and all 4 of the second SKU go into CB, each onto
            // a pallet of its own.
            await Post("QUARETORService/ReceivingTransferBySku", new { receiptId = receipt, skuId = goods.Sku, receivingQty = 4m, cartonNo = "CA", lpnId = "LA" + goods.Sku });
            await Post("QUARETORService/ReceivingTransferBySku", new { receiptId = receipt, skuId = goods.Sku2, receivingQty = 4m, cartonNo = "CB", lpnId = "LB" + goods.Sku });

            Assert.Equal(new[] { (4m, 35), (4m, 40) }, Rows("SELECT RECEIVED_QTY, RECEIPT_STATUS_SC FROM receipt_detail WHERE RECEIPT_ID = @receipt ORDER BY LINE_ID", new { receipt })
                .ConvertAll(l => ((decimal)l["RECEIVED_QTY"], Convert.ToInt32(l["RECEIPT_STATUS_SC"]))));
            var header = Rows("SELECT r.RECEIPT_STATUS_SC, r.TOTAL_RECEIVED_QTY, p.PROCESS_STATUS FROM receipt r JOIN receipt_process_list p ON p.RECEIPT_ID = r.RECEIPT_ID AND p.EXECUTE_RPSTEP_SC = 40 WHERE r.RECEIPT_ID = @receipt", new { receipt })[0];
            // The header follows the part line at 35, totals 4 + 4 = 8 received, and its receiving
            // step (40) stands at 20.
            Assert.Equal((35, 8m, 20), (Convert.ToInt32(header["RECEIPT_STATUS_SC"]), (decimal)header["TOTAL_RECEIVED_QTY"], Convert.ToInt32(header["PROCESS_STATUS"])));
            // 4 + 3 = 7 would exceed CA's 6, and the call is refused with a message naming the
            // carton.
            Assert.Contains("CA", await Refusal("QUARETORService/ReceivingTransferBySku", new { receiptId = receipt, skuId = goods.Sku, receivingQty = 3m, cartonNo = "CA", lpnId = "LA" + goods.Sku }));
        }

        [Fact]
        public async Task K8_Sony_a_machining_condition_is_saved_active_and_frozen_once_per_type_and_value()
        {
            var value = Key("V");
            await Post("SonyService/SaveMachiningConditionList", new { MAINTENANCE_TYPE = "SKU", MAINTENANCE_VALUE = value });

            // Exactly one row for the value, active and with receiving frozen.
            var row = Assert.Single(Rows("SELECT IS_ACTIVE, RECEIVING_FROZEN FROM tt_sony_machining_condition WHERE MAINTENANCE_VALUE = @value", new { value }));
            Assert.Equal("Y", row["IS_ACTIVE"]);
            Assert.Equal("Y", row["RECEIVING_FROZEN"]);
            // Saving the same type and value again is refused with a message naming the value.
            Assert.Contains(value, await Refusal("SonyService/SaveMachiningConditionList", new { MAINTENANCE_TYPE = "SKU", MAINTENANCE_VALUE = value }));
        }

        [Fact]
        public async Task K8_SonySIH_a_batch_of_two_orders_sharing_a_new_sku_stores_each_order_and_the_sku_once()
        {
            var data = await OutboundData.Create(host);
            // The owner's IS_SO, IS_OMS, IS_EDI and IS_IMPORT settings are all set to "N" before
            // the batch save, as in the next fact.
            Exec("UPDATE owner_op_setting SET IS_SO = 'N', IS_OMS = 'N', IS_EDI = 'N', IS_IMPORT = 'N' WHERE OWNER_ID = @o", new { o = data.Owner });
            NumberRule("SHIPPING_ORDER", "SO");
            var (shared, other) = ("X" + data.Run, "Y" + data.Run);
            // Order builds one order of the run with any number of (sku, qty) lines. Neither SKU
            // id exists yet.
            object Order(string external, params (string sku, decimal qty)[] lines) => new { EXTERNAL_ORDER_ID = external, OWNER_ID = data.Owner, ORDER_TYPE_SC = OutboundData.OrderType, ShippingOrderDetailList = lines.Select(l => new { SKU_ID = l.sku, ORDER_QTY = l.qty }) };
            // Two orders: "a" with 2 of the shared SKU and 3 of the other, and "b" with 4 of the
            // shared SKU only.
            var batch = new[] { Order("a" + data.Run, (shared, 2m), (other, 3m)), Order("b" + data.Run, (shared, 4m)) };

            Assert.All((JArray)await Post("SonySIHService/BatchSaveShippingOrders", new { datas = batch }), r => Assert.Equal("Y", (string)r["IS_OK"]));

            // Lines are read by owner, ordered by external order id and then by line, which gives
            // a's two lines before b's one.
            var lines = Rows("SELECT o.EXTERNAL_ORDER_ID, o.ORDER_STATUS_SC, d.SKU_ID, d.PACK_ID, d.ORDER_QTY FROM shipping_order o JOIN shipping_order_detail d ON d.SHIPPING_ORDER_ID = o.SHIPPING_ORDER_ID WHERE o.OWNER_ID = @o ORDER BY o.EXTERNAL_ORDER_ID, d.LINE_ID", new { o = data.Owner });
            // The external ids come back with a capital "A" and "B" although they were sent
            // lower-case, and each order keeps its own lines and quantities.
            Assert.Equal(new[] { ("A" + data.Run, shared, 2m), ("A" + data.Run, other, 3m), ("B" + data.Run, shared, 4m) }, lines.ConvertAll(l => ((string)l["EXTERNAL_ORDER_ID"], (string)l["SKU_ID"], (decimal)l["ORDER_QTY"])));
            // Every line is at status 10, with a PACK_ID equal to its own SKU id.
            Assert.All(lines, l => Assert.Equal((10, (string)l["SKU_ID"]), (Convert.ToInt32(l["ORDER_STATUS_SC"]), (string)l["PACK_ID"])));
            // The shared SKU exists once, with a pack of its own id, although both orders name it.
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM sku WHERE OWNER_ID = @o AND SKU_ID = @shared AND PACK_ID = @shared", new { o = data.Owner, shared }));
            // Resending order "a" alone is answered with a single error row and does not overwrite
            // the stored order.
            Assert.Equal("数据不允许覆盖", (string)Assert.Single((JArray)await Post("SonySIHService/BatchSaveShippingOrders", new { datas = batch.Take(1) }))["ERROR_MSG"]);
        }

        [Fact]
        public async Task K8_SonySIH_a_full_cover_resave_that_the_save_refuses_keeps_the_stored_order_and_its_lines()
        {
            var data = await OutboundData.Create(host);
            Exec("UPDATE owner_op_setting SET IS_SO = 'N', IS_OMS = 'N', IS_EDI = 'N', IS_IMPORT = 'N' WHERE OWNER_ID = @o", new { o = data.Owner });
            NumberRule("SHIPPING_ORDER", "SO");
            var (s, t) = ("S" + data.Run, "T" + data.Run);
            // Order builds the same external order each time, with lines of 2 and 3 of the two new
            // SKUs; only its order type varies.
            object Order(string type) => new { EXTERNAL_ORDER_ID = "C" + data.Run, OWNER_ID = data.Owner, ORDER_TYPE_SC = type, ShippingOrderDetailList = new[] { new { SKU_ID = s, ORDER_QTY = 2m }, new { SKU_ID = t, ORDER_QTY = 3m } } };
            // The first save succeeds with the builder's order type.
            Assert.Equal("Y", (string)Assert.Single((JArray)await Post("SonySIHService/BatchSaveShippingOrders", new { datas = new[] { Order(OutboundData.OrderType) } }))["IS_OK"]);

            // The re-save has no order type, so the save reports an error rather than throwing.
            Assert.Equal("N", (string)Assert.Single((JArray)await Post("SonySIHService/BatchSaveShippingOrders", new { datas = new[] { Order("") }, isCompleteCover = true }))["IS_OK"]);

            // The stored lines still read 2 and 3 after the refused full cover, so the refused
            // save left the old lines in place.
            Assert.Equal(new[] { (s, 2m), (t, 3m) }, Rows("SELECT d.SKU_ID, d.ORDER_QTY FROM shipping_order o JOIN shipping_order_detail d ON d.SHIPPING_ORDER_ID = o.SHIPPING_ORDER_ID WHERE o.OWNER_ID = @o ORDER BY d.LINE_ID", new { o = data.Owner })
                .ConvertAll(l => ((string)l["SKU_ID"], (decimal)l["ORDER_QTY"])));
        }

        [Fact]
        public async Task K8_Sony_a_replenishment_advice_of_two_skus_is_moved_line_by_line_onto_its_pick_face()
        {
            NumberRule("REPLENISHMENT", "RP");
            NumberRule("INV_MOVE", "MV");
            NumberRule("REPLENISHMENT_ADVICE_ORDER", "RA");
            await SysCodes(host.Client, "MoveStatus", 10, 20, 30, 40, 50, 60, 70, 150);
            var goods = NewGoodsOfTwo();
            // goods.Dock becomes the pick face (PICK_LOC), and goods.Loc the storage location
            // (AccountLoc) that stock is replenished from.
            Exec("UPDATE location SET LOC_USAGE_SC = CASE LOC WHEN @pick THEN 'PICK_LOC' ELSE 'AccountLoc' END WHERE LOC IN (@pick, @store)", new { pick = goods.Dock, store = goods.Loc });
            // 20 of the first SKU at goods.Loc on a pallet of its own. The next call reuses the
            // Goods shape with Sku2 in the SKU slot, to put 15 of the second SKU beside it.
            NewStock(goods, 20, Key("LPN"));
            NewStock(new Goods { Owner = goods.Owner, Sku = goods.Sku2, Pack = goods.Pack, Loc = goods.Loc }, 15, Key("LPN"));
            // All the owner's lots are set to SKU property "OK", the property the moves below
            // select by.
            Exec("UPDATE lot_attribute SET SKU_PROPERTY = 'OK' WHERE OWNER_ID = @o", new { o = goods.Owner });
            // Each SKU is replenished at the pick face between a minimum of 2 and a maximum of 6
            // units, from AccountLoc to PICK_LOC locations.
            foreach (var sku in new[] { goods.Sku, goods.Sku2 })
                Exec("INSERT INTO sku_replenishment (OWNER_ID, SKU_ID, SKU_OWNER_ID, LINE_ID, LOC, LOC_MIN_QTY, LOC_MAX_QTY, FROM_LOC_USAGE, TO_LOC_USAGE, IS_ACTIVE, UOM_ID, REPLENISHMEN_LEVEL, WH_ID)"
                     + " VALUES (@o, @s, @o, 1, @pick, 2, 6, 'AccountLoc', 'PICK_LOC', 'Y', 'EA', '1', @wh)", new { o = goods.Owner, s = sku, pick = goods.Dock, wh = Warehouse });
            var template = Key("RT");
            // An active standard template for the owner, tracked by SKU property.
            Exec("INSERT INTO replenishment_template (REPLENISHMENT_TEMPLATE_ID, REPLENISHMENT_TEMPLATE_NAME, REPLENISHMENT_MODE, REPLENISHMENT_TYPE, OWNER_ID, IS_ACTIVE, TRACKING, WH_ID) VALUES (@template, @template, 'STD', 'PACK', @o, 'Y', 'SKU_PROPERTY', @wh)",
                new { template, o = goods.Owner, wh = Warehouse });
            await Post("SCM.WMS7.Service.InvInfoService/ExecReplenishment", new { reptemplateids = template });
            // The highest replenishment identity under this run's template is taken as the one the
            // run just made.
            var identity = (string)Scalar("SELECT MAX(REPLENISHMENT_IDENTITY) FROM replenishment WHERE REPLENISHMENT_TEMPLATE_ID = @template", new { template });
            // The proposal made from that replenishment answers one "Y" result, and the advice
            // order is then found by that identity as its external id.
            Assert.Equal("Y", (string)Assert.Single((JArray)await Post("SonyService/ReplenishmentProposalGeneration", new { ids = identity }))["IS_OK"]);
            var advice = (string)Scalar("SELECT REPLENISHMENT_ADVICE_ID FROM replenishment_advice_order WHERE EXTERNAL_ORDER_ID = @identity", new { identity });

            // Each line is moved by its SKU, location and product property (SetMoveParam, then the move on one instance).
            object[] Move(string sku, decimal qty) => new object[] { new { method = "SetMoveParam", args = new { invMovePickDetailParam = new { OWNER_ID = goods.Owner, SKU_ID = sku, LOC = goods.Loc, TO_LOC = goods.Dock, MOVE_QTY = qty }, skulot = new { SKU_PROPERTY = "OK" } } },
                new { method = "MoveByReplenishmentAdviceOrder", args = new { replenishmentAdviceId = advice, moveType = "Replenishment" } } };
            // The planned quantities are read from the advice rather than assumed, since they
            // follow from the rule's minimum and maximum.
            var plan = Rows("SELECT SKU_ID, PLAN_QTY FROM replenishment_advice_order_detail WHERE REPLENISHMENT_ADVICE_ID = @advice ORDER BY SKU_ID", new { advice }).ToDictionary(l => (string)l["SKU_ID"], l => StockData.Dec(l["PLAN_QTY"]));
            // The first SKU is moved in full, and the second one unit short of its plan.
            await Post("SonyService", Move(goods.Sku, plan[goods.Sku]));
            await Post("SonyService", Move(goods.Sku2, plan[goods.Sku2] - 1));

            // The full line reads "20" with its whole plan completed. The short line reads "15"
            // with plan − 1 completed.
            Assert.Equal(new[] { (goods.Sku, plan[goods.Sku], "20"), (goods.Sku2, plan[goods.Sku2] - 1, "15") }, Rows("SELECT SKU_ID, COMPLETED_QTY, STATUS FROM replenishment_advice_order_detail WHERE REPLENISHMENT_ADVICE_ID = @advice ORDER BY SKU_ID", new { advice })
                .Select(l => ((string)l["SKU_ID"], StockData.Dec(l["COMPLETED_QTY"]), (string)l["STATUS"])));
            // The advice header reads "15" while one of its lines is short.
            Assert.Equal("15", (string)Scalar("SELECT REPLENISHMENT_ADVICE_STATUS FROM replenishment_advice_order WHERE REPLENISHMENT_ADVICE_ID = @advice", new { advice }));
            // The pick face holds exactly what was moved of each SKU: the first SKU's plan and the
            // second SKU's plan − 1.
            Assert.Equal(new[] { plan[goods.Sku], plan[goods.Sku2] - 1 }, new[] { StockData.OnLoc(goods.Sku, goods.Dock), StockData.OnLoc(goods.Sku2, goods.Dock) });
            // Moving the already completed SKU again is refused.
            Assert.Contains("已补货", await Refusal("SonyService", Move(goods.Sku, 1)));
        }

        [Fact]
        public async Task K9_AlreLia_arrivals_are_gathered_on_their_receipt_lines_up_to_the_expected_qty_and_their_lots_updated()
        {
            var goods = NewGoods();
            var receipt = NewReceipt(goods, 10, expected: 5);
            AddReceiptLine(receipt, goods, 2, 3);

            await Post("AlreLiaService/ArrivalGather", new { receiptid = receipt, lineid = 1m, arrivalqty = 2m });
            await Post("AlreLiaService/ArrivalGather", new { receiptid = receipt, lineid = 2m, arrivalqty = 3m });

            var lines = Rows("SELECT ARRIVED_QTY, RECEIPT_STATUS_SC FROM receipt_detail WHERE RECEIPT_ID = @receipt ORDER BY LINE_ID", new { receipt });
            Assert.Equal((2m, 15), ((decimal)lines[0]["ARRIVED_QTY"], Convert.ToInt32(lines[0]["RECEIPT_STATUS_SC"])));
            Assert.Equal((3m, 20), ((decimal)lines[1]["ARRIVED_QTY"], Convert.ToInt32(lines[1]["RECEIPT_STATUS_SC"])));
            var order = Rows("SELECT TOTAL_ARRIVED_QTY, RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receipt", new { receipt })[0];
            Assert.Equal((5m, 15), ((decimal)order["TOTAL_ARRIVED_QTY"], Convert.ToInt32(order["RECEIPT_STATUS_SC"])));
            Assert.NotNull(await Refusal("AlreLiaService/ArrivalGather", new { receiptid = receipt, lineid = 1m, arrivalqty = 4m }));
            Assert.Equal(2m, Scalar("SELECT ARRIVED_QTY FROM receipt_detail WHERE RECEIPT_ID = @receipt AND LINE_ID = 1", new { receipt }));

            // The ASN's lot update of each line: its lot attributes and pending qty, the SKU's origin.
            Exec("INSERT INTO receipt_detail_lot (RECEIPT_ID, LINE_ID) VALUES (@receipt, 1), (@receipt, 2)", new { receipt });
            // Bare lot and udf rows for both lines, which the lot update then fills.
            Exec("INSERT INTO receipt_detail_udf (RECEIPT_ID, LINE_ID) VALUES (@receipt, 1), (@receipt, 2)", new { receipt });
            await Post("AlreLiaService/QSUpdateReceiptDetail", new { RECEIPT_ID = receipt, LINE_ID = 1m, EXTERNAL_LOT = "E1", LOT_ATTR05 = "CN", RD_UDF5 = "4" });
            await Post("AlreLiaService/QSUpdateReceiptDetail", new { RECEIPT_ID = receipt, LINE_ID = 2m, EXTERNAL_LOT = "E2", LOT_ATTR05 = "DE", RD_UDF5 = "3" });
            var lots = Rows("SELECT l.EXTERNAL_LOT, l.LOT_ATTR05, u.RD_UDF5 FROM receipt_detail_lot l JOIN receipt_detail_udf u ON u.RECEIPT_ID = l.RECEIPT_ID AND u.LINE_ID = l.LINE_ID WHERE l.RECEIPT_ID = @receipt ORDER BY l.LINE_ID", new { receipt });
            Assert.Equal(("E1", "CN", "4"), ((string)lots[0]["EXTERNAL_LOT"], (string)lots[0]["LOT_ATTR05"], (string)lots[0]["RD_UDF5"]));
            Assert.Equal(("E2", "DE", "3"), ((string)lots[1]["EXTERNAL_LOT"], (string)lots[1]["LOT_ATTR05"], (string)lots[1]["RD_UDF5"]));
            // Both lines are of the same SKU, so the second update's origin "DE" overwrites the
            // first update's "CN" on the SKU.
            Assert.Equal("DE", Scalar("SELECT COUNTRY_OF_ORIGIN FROM sku WHERE SKU_ID = @sku", new { sku = goods.Sku }));
        }

        [Fact]
        public async Task K9_AlreLia_whole_case_packing_packs_and_seals_a_carton_per_case_and_the_rest_in_the_scanned_carton()
        {
            var data = await OutboundData.Create(host);
            // Review flow, 30 in stock, and an order picked for 25 of the first SKU and 1 of the
            // second.
            await data.ReviewFlow();
            await data.Stock(30);
            var (order, picks) = await data.PickedOrder(25, 1);
            // A unit of the second SKU reviewed at the station makes the order's packing list.
            await Post("ReviewService/SaveOrderSkuReview", new { pickID = picks[1], cartonType = "", skuBarcode = data.Sku2, weightQty = 0m });
            // The order's one packing list, made by that review.
            var packing = (string)Scalar("SELECT SHIPPING_PACKING_ID FROM shipping_packing WHERE SHIPPING_ORDER_ID = @order", new { order });

            // Whole-case packing of the 25 reviewed units of the first SKU, with the scanned
            // carton named after the run.
            await Post("AlreLiaService/WholeCaseManualPacking", new
            {
                manualPacking = new { CartonNo = "C" + data.Run, ReviewQty = 25m, OrderIdInfo = new { OrderId = order, ShippingOrderId = order, ShippingPackingId = packing } },
                skuId = data.Sku
            });

            var cartons = Rows("SELECT d.CARTON_NO, d.CARTON_STATUS, l.PACKING_QTY FROM shipping_packing_detail d JOIN shipping_packing_detail_list l ON l.SHIPPING_PACKING_ID = d.SHIPPING_PACKING_ID AND l.CARTON_NO = d.CARTON_NO"
                                + " WHERE d.SHIPPING_PACKING_ID = @packing AND l.SKU_ID = @sku ORDER BY l.PACKING_QTY", new { packing, sku = data.Sku });
            // 25 = 10 + 10 + 5. Two full cases of 10 get cartons of their own, and the remaining 5
            // go into the scanned carton.
            Assert.Equal(new[] { 5m, 10m, 10m }, cartons.Select(c => (decimal)c["PACKING_QTY"]));
            // Sorted by packing quantity, the 5 come first, and they sit in the scanned carton.
            Assert.Equal("C" + data.Run, cartons[0]["CARTON_NO"]);
            // The full-case cartons are sealed at carton status 30.
            Assert.All(cartons.Skip(1), c => Assert.Equal(30, Convert.ToInt32(c["CARTON_STATUS"])));
            // The first SKU's pick counts all 25 as reviewed.
            Assert.Equal(25m, Scalar("SELECT REVIEWED_QTY FROM shipping_pick_detail WHERE PICK_ID = @pick", new { pick = picks[0] }));
        }

        [Fact]
        public async Task K10_SYDATEC_initial_inspections_book_each_skus_received_and_rejected_qty_and_the_last_one_ends_the_inspection()
        {
            var (first, second) = (Key("S"), Key("S"));
            var receipt = ReceiptWithUdfs((first, 5), (second, 4));
            // ON DUPLICATE KEY UPDATE VALUE = VALUE is a MySQL update that changes nothing. A
            // setting row added by an earlier run is kept, and the insert does not fail.
            Exec("INSERT INTO sys_setting (SYS_SETTING_ID, IS_AUTHORIZE_ROLE, VALUE) VALUES ('SYS-SYDATEC-10001', 'N', 'qc@localhost') ON DUPLICATE KEY UPDATE VALUE = VALUE");

            // The first SKU is accepted (result "1") with 5 received. While the second SKU waits,
            // the header's R_UDF3 shows the text of an inspection under way.
            await Post("SYDATECService/SaveInitialInspect", new { ReceiptId = receipt, SkuId = first, CheckAcceptResult = "1", ReceiveQty = 5m });
            Assert.Equal("初检中", Scalar("SELECT R_UDF3 FROM receipt_udf WHERE RECEIPT_ID = @receipt", new { receipt }));
            // The second SKU gets result "2", with 4 received and 1 rejected.
            await Post("SYDATECService/SaveInitialInspect", new { ReceiptId = receipt, SkuId = second, CheckAcceptResult = "2", ReceiveQty = 4m, RejectQty = 1m });

            var lines = Rows("SELECT d.REJECTED_QTY, u.RD_UDF3 FROM receipt_detail d JOIN receipt_detail_udf u ON u.RECEIPT_ID = d.RECEIPT_ID AND u.LINE_ID = d.LINE_ID WHERE d.RECEIPT_ID = @receipt ORDER BY d.LINE_ID", new { receipt });
            // Each line's RD_UDF3 holds its received quantity as text, and REJECTED_QTY its
            // rejects: 0 and 1.
            Assert.Equal((0m, "5"), ((decimal)lines[0]["REJECTED_QTY"], (string)lines[0]["RD_UDF3"]));
            Assert.Equal((1m, "4"), ((decimal)lines[1]["REJECTED_QTY"], (string)lines[1]["RD_UDF3"]));
            // With both SKUs inspected, R_UDF3 changes to the text that ends the inspection.
            Assert.Equal("初检完成", Scalar("SELECT R_UDF3 FROM receipt_udf WHERE RECEIPT_ID = @receipt", new { receipt }));
            var equipment = Rows("SELECT EQUIPMENT_NO, EQUIPMENT_UDF5 FROM receipt_equipment_detail WHERE RECEIPT_ID = @receipt ORDER BY LINE_ID", new { receipt });
            // The equipment rows record 5 − 0 = 5 and 4 − 1 = 3 accepted per SKU in
            // EQUIPMENT_UDF5.
            Assert.Equal(new[] { (first, "5"), (second, "3") }, equipment.ConvertAll(e => ((string)e["EQUIPMENT_NO"], (string)e["EQUIPMENT_UDF5"])));
        }

        [Fact]
        public async Task K10_SYDATEC_qc_confirm_confirms_the_results_entered_on_a_received_qc_order_and_completes_their_lines()
        {
            var goods = NewGoodsOfTwo();
            NumberRule("QC", "QC");
            // A QC rule that checks 100% of PO receipts of any quantity from 0 to 999999, set on
            // all the owner's SKUs.
            Exec("INSERT INTO qc_rule (QC_RULE_ID, IS_ACTIVE, WH_ID) VALUES (@rule, 'Y', @wh); UPDATE sku_rule SET IS_QC = 'Y', QC_RULE_ID = @rule WHERE OWNER_ID = @o;"
                 + " INSERT INTO qc_rule_detail (QC_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE, IS_QC, RECEIPT_TYPE_SC, MIN_SKU_QTY, MAX_SKU_QTY, QC_PERCENTAGE, WH_ID) VALUES (@rule, 1, 1, 'Y', 'Y', 'PO', 0, 999999, 100, @wh)",
                new { rule = "QR" + goods.Sku, wh = Warehouse, o = goods.Owner });
            // The owner's goods are received on pallets, and QC details are made from what was
            // received.
            var receiptId = await ReceiveOnPallets(host.Client, goods);
            await Post("ReceiptQcAppService/CreateRecivedQcDetails", new { receiptId });
            var qcId = (string)Scalar("SELECT QC_ID FROM qc WHERE RECEIPT_ID = @receiptId", new { receiptId });
            // Pallet finds the lowest QC line of a SKU with QC_QTY 2, one pallet's worth.
            decimal Pallet(string sku) => (decimal)Rows("SELECT LINE_ID FROM qc_detail WHERE QC_ID = @qcId AND SKU_ID = @sku AND QC_QTY = 2 ORDER BY LINE_ID", new { qcId, sku })[0]["LINE_ID"];
            var (first, second) = (Pallet(goods.Sku), Pallet(goods.Sku2));
            // The results of a pallet of each SKU (2 good; 1 good and 1 damaged), entered line by line.
            await Post("InboundInfoService/QcDetailHistorySave", new { id = qcId, lineid = first.ToString(), goodqty = "2", damageqty = "0", IS_SKIP_QC = "", damagereason = "", remark = "" });
            await Post("InboundInfoService/QcDetailHistorySave", new { id = qcId, lineid = second.ToString(), goodqty = "1", damageqty = "1", IS_SKIP_QC = "", damagereason = "D1", remark = "" });
            var guids = Rows("SELECT GUID FROM qc_detail_history WHERE QC_ID = @qcId", new { qcId }).Select(r => (string)r["GUID"]).ToArray();

            await Post("SYDATECService/QcConfirm", new { qcId, qcGuIds = guids });

            var results = Rows("SELECT QC_LINE_ID, QC_RESULT_SC, QC_QTY, STATUS_SC, CONFIRM_BY FROM qc_detail_history WHERE QC_ID = @qcId ORDER BY QC_LINE_ID, QC_RESULT_SC", new { qcId });
            // Three results: the first line all OK (2), and the second split 1 DAMAGE and 1 OK.
            // The expectation is sorted by line and then result text, as the SQL orders them, so
            // "DAMAGE" comes before "OK".
            Assert.Equal(new[] { (first, "OK", 2m), (second, "DAMAGE", 1m), (second, "OK", 1m) }.OrderBy(r => r.Item1).ThenBy(r => r.Item2), results.Select(r => ((decimal)r["QC_LINE_ID"], (string)r["QC_RESULT_SC"], (decimal)r["QC_QTY"])));
            // Every result is confirmed (30), by admin.
            Assert.All(results, r => Assert.Equal((30, "admin"), (Convert.ToInt32(r["STATUS_SC"]), (string)r["CONFIRM_BY"])));
            var lines = Rows("SELECT LINE_ID, GOOD_QTY, DAMAGE_QTY, QC_STATUS_SC FROM qc_detail WHERE QC_ID = @qcId", new { qcId });
            // Each confirmed line takes its good and damaged totals and is done at 30.
            Assert.Equal((2m, 0m, 30), lines.Where(l => (decimal)l["LINE_ID"] == first).Select(l => ((decimal)l["GOOD_QTY"], (decimal)l["DAMAGE_QTY"], Convert.ToInt32(l["QC_STATUS_SC"]))).Single());
            Assert.Equal((1m, 1m, 30), lines.Where(l => (decimal)l["LINE_ID"] == second).Select(l => ((decimal)l["GOOD_QTY"], (decimal)l["DAMAGE_QTY"], Convert.ToInt32(l["QC_STATUS_SC"]))).Single());
            // The two lines with no entered results stay at 10, so the QC order stands at 20
            // rather than done.
            Assert.Equal(2, lines.Count(l => Convert.ToInt32(l["QC_STATUS_SC"]) == 10));
            Assert.Equal(20, Convert.ToInt32(Scalar("SELECT QC_STATUS_SC FROM qc WHERE QC_ID = @qcId", new { qcId })));
            // Confirming the same results again is refused, and the message ends with inbound key
            // 266.
            Assert.EndsWith("InboundInfoService_000266", await Refusal("SYDATECService/QcConfirm", new { qcId, qcGuIds = guids }));
        }

        [Fact]
        public async Task K11_MIVETRO_batch_closing_all_lines_of_an_order_closes_the_order_and_a_started_line_is_refused()
        {
            var external = Key("EXT");
            // An order of two lines under a fresh external id.
            var order = ShippingOrder(2, external);

            await Post("MIVETROService/BatchCloseShippingOrderDetails", new[] { new { EXTERNAL_ORDER_ID = external, EXTERNAL_LINE_ID = 1m } });
            // With one of its two lines closed, the order stays at 10.
            Assert.Equal(10, Convert.ToInt32(Scalar("SELECT ORDER_STATUS_SC FROM shipping_order WHERE SHIPPING_ORDER_ID = @order", new { order })));
            await Post("MIVETROService/BatchCloseShippingOrderDetails", new[] { new { EXTERNAL_ORDER_ID = external, EXTERNAL_LINE_ID = 2m } });

            Assert.Equal(150, Convert.ToInt32(Scalar("SELECT ORDER_STATUS_SC FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @order AND LINE_ID = 2", new { order })));
            Assert.Equal(150, Convert.ToInt32(Scalar("SELECT ORDER_STATUS_SC FROM shipping_order WHERE SHIPPING_ORDER_ID = @order", new { order })));

            var started = Key("EXT");
            var other = ShippingOrder(1, started);
            // A stock-up quantity makes the line started, and closing it is refused with the job's
            // in-progress text.
            Exec("UPDATE shipping_order_detail SET STOCKUP_QTY = 1 WHERE SHIPPING_ORDER_ID = @other", new { other });
            Assert.Contains("存在进行的状态不能关闭", await Refusal("MIVETROService/BatchCloseShippingOrderDetails", new[] { new { EXTERNAL_ORDER_ID = started, EXTERNAL_LINE_ID = 1m } }));
        }

        [Fact]
        public async Task K11_MIVETRO_allocating_each_order_line_from_its_pallet_picks_it_and_a_pallet_without_its_stock_is_refused()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(5);
            // The stock's location is set to LOC_LEVEL 1 before allocating by pallet.
            Exec("UPDATE location SET LOC_LEVEL = 1 WHERE LOC = @loc", new { loc = data.Loc });
            var order = await data.CreateOrder(2, 3);

            var wrong = (JArray)await Post("MIVETROService/AllocateByLpn", new { shippingorderid = order, lineid = "1", lpnList = new[] { new { LPN_ID = data.Lpn2, PALLETIZED_QTY = 2m } } });
            Assert.Equal("N", (string)wrong[0]["IS_OK"]);
            // An empty answer array means no line failed.
            Assert.Empty((JArray)await Post("MIVETROService/AllocateByLpn", new { shippingorderid = order, lineid = "1", lpnList = new[] { new { LPN_ID = data.Lpn, PALLETIZED_QTY = 2m } } }));
            Assert.Empty((JArray)await Post("MIVETROService/AllocateByLpn", new { shippingorderid = order, lineid = "2", lpnList = new[] { new { LPN_ID = data.Lpn2, PALLETIZED_QTY = 3m } } }));

            var picks = Rows("SELECT ORDER_LINE_ID, LPN_ID, LOT, PICKED_QTY FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @order ORDER BY ORDER_LINE_ID", new { order });
            // Each line is picked straight from its own pallet and lot.
            Assert.Equal(new[] { (1m, data.Lpn, data.Lot, 2m), (2m, data.Lpn2, data.Lot2, 3m) },
                picks.ConvertAll(p => ((decimal)p["ORDER_LINE_ID"], (string)p["LPN_ID"], (string)p["LOT"], (decimal)p["PICKED_QTY"])));
            Assert.Equal(30, Convert.ToInt32(Scalar("SELECT ORDER_STATUS_SC FROM shipping_order WHERE SHIPPING_ORDER_ID = @order", new { order })));
            // What stays on each pallet: 5 − 2 = 3 and 5 − 3 = 2.
            Assert.Equal(new[] { 3m, 2m }, new[] { data.Lpn, data.Lpn2 }.Select(lpn => (decimal)Scalar("SELECT INV_QTY FROM inv_lot_loc_lpn_case WHERE LPN_ID = @lpn AND LOC = @loc", new { lpn, loc = data.Loc })));
        }

        [Fact]
        public async Task K11_MIVETRO_resending_a_receipt_that_swaps_one_line_for_another_closes_the_dropped_line_and_adds_the_new_one()
        {
            var goods = NewGoodsOfTwo();
            var external = Key("EXT");
            // Receipt builds the same external receipt with the given lines. External line ids are
            // what match lines between one send and the next.
            object Receipt(params (decimal line, string sku, decimal qty)[] lines) => new[] { new { EXTERNAL_RECEIPT_ID = external, OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual",
                ReceiptDetailList = lines.Select(l => new { EXTERNAL_RECEIPT_ID = external, OWNER_ID = goods.Owner, EXTERNAL_LINE_ID = l.line, SKU_ID = l.sku, EXPECTED_QTY = l.qty, UOM_ID = "EA" }) } };

            await Post("MIVETROService/BatchSaveReceipts", Receipt((1m, goods.Sku, 4m), (2m, goods.Sku2, 3m)));
            var receipt = (string)Scalar("SELECT RECEIPT_ID FROM receipt WHERE EXTERNAL_RECEIPT_ID = @external", new { external });
            // The same count of lines again, line 2 dropped and line 3 added.
            await Post("MIVETROService/BatchSaveReceipts", Receipt((1m, goods.Sku, 4m), (3m, goods.Sku2, 5m)));

            var lines = Rows("SELECT EXTERNAL_LINE_ID, SKU_ID, EXPECTED_QTY, RECEIPT_STATUS_SC FROM receipt_detail WHERE RECEIPT_ID = @receipt ORDER BY EXTERNAL_LINE_ID", new { receipt });
            Assert.Equal(new[] { (1m, goods.Sku, 4m, 10), (2m, goods.Sku2, 3m, 150), (3m, goods.Sku2, 5m, 10) },
                lines.Select(l => ((decimal)l["EXTERNAL_LINE_ID"], (string)l["SKU_ID"], (decimal)l["EXPECTED_QTY"], Convert.ToInt32(l["RECEIPT_STATUS_SC"]))));
        }

        [Fact]
        public async Task K12_CFB_a_picked_label_is_bound_to_a_collection_location_and_an_unpicked_one_is_refused()
        {
            var key = Key("");
            // Two labels, one in the picked state and one in the new state, as LABEL_UDF1 texts.
            Exec("INSERT INTO label (LABEL_ID, LABEL_UDF1) VALUES (@picked, '拣货'), (@open, '新建')", new { picked = "LP" + key, open = "LO" + key });
            // A collection location in a zone named after the key.
            Exec("INSERT INTO location (LOC, LOC_USAGE_SC, ZONE_ID) VALUES (@loc, 'CollectLoc', @zone)", new { loc = "L" + key, zone = "Z" + key });

            await Post("CFBService/LabelBindLoc", new { labelId = "LP" + key, loc = "L" + key });

            var label = Rows("SELECT LABEL_UDF3, LABEL_UDF4 FROM label WHERE LABEL_ID = @id", new { id = "LP" + key })[0];
            // The picked label takes the location in UDF3 and the location's zone in UDF4.
            Assert.Equal("L" + key, label["LABEL_UDF3"]);
            Assert.Equal("Z" + key, label["LABEL_UDF4"]);
            // The new label is refused with a message naming it, and it stays unbound.
            Assert.Contains("LO" + key, await Refusal("CFBService/LabelBindLoc", new { labelId = "LO" + key, loc = "L" + key }));
            Assert.Null(Scalar("SELECT LABEL_UDF3 FROM label WHERE LABEL_ID = @id", new { id = "LO" + key }));
        }

        [Fact]
        public async Task K13_BRINEZO_inspection_receiving_books_each_carton_on_its_receipt_line()
        {
            ReceivingRules();
            var goods = NewGoods();
            var receipt = NewReceipt(goods, 10, expected: 2, palletized: false);
            AddReceiptLine(receipt, goods, 2, 3);
            WithoutArrival(receipt);
            var (first, second) = ("C1" + receipt, "C2" + receipt);
            // Two cartons of the same SKU, of 2 and 3, matching the lines' expected quantities in
            // line order.
            var cartons = new[] { new { CASE_ID = first, SKU_ID = goods.Sku, ReceivedQty = 2m }, new { CASE_ID = second, SKU_ID = goods.Sku, ReceivedQty = 3m } };

            await Post("BRINEZOService/ReceivingForInspect", new { ReceiptIds = new[] { receipt }, ReceivingInfos = cartons });

            var lines = Rows("SELECT RECEIVED_QTY, RECEIPT_STATUS_SC FROM receipt_detail WHERE RECEIPT_ID = @receipt ORDER BY LINE_ID", new { receipt });
            // Each line is filled exactly, with 2 and 3, and reaches 40.
            Assert.Equal((2m, 40), ((decimal)lines[0]["RECEIVED_QTY"], Convert.ToInt32(lines[0]["RECEIPT_STATUS_SC"])));
            Assert.Equal((3m, 40), ((decimal)lines[1]["RECEIVED_QTY"], Convert.ToInt32(lines[1]["RECEIPT_STATUS_SC"])));
            var history = Rows("SELECT RECEIPT_LINE_ID, CASE_ID, RECEIVED_QTY FROM receipt_detail_history WHERE RECEIPT_ID = @receipt ORDER BY RECEIPT_LINE_ID", new { receipt });
            Assert.Equal((1m, first, 2m), ((decimal)history[0]["RECEIPT_LINE_ID"], (string)history[0]["CASE_ID"], (decimal)history[0]["RECEIVED_QTY"]));
            Assert.Equal((2m, second, 3m), ((decimal)history[1]["RECEIPT_LINE_ID"], (string)history[1]["CASE_ID"], (decimal)history[1]["RECEIVED_QTY"]));
            // One equipment row per carton.
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM receipt_equipment_detail WHERE RECEIPT_ID = @receipt AND EQUIPMENT_NO IN (@first, @second)", new { receipt, first, second }));
            Assert.Equal(40, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receipt", new { receipt })));
            // One putaway detail per booked carton.
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM putaway_detail WHERE RECEIPT_ID = @receipt", new { receipt }));
            // Sending the same cartons again is refused.
            Assert.NotNull(await Refusal("BRINEZOService/ReceivingForInspect", new { ReceiptIds = new[] { receipt }, ReceivingInfos = cartons }));
        }

        [Fact]
        public async Task K13_BRINEZO_inspection_receiving_of_a_case_again_deducts_what_was_posted_from_the_same_skus_carton_only()
        {
            var goods = NewGoodsOfTwo(palletized: false);
            var receipt = NewReceipt(goods, 10, expected: 2, palletized: false);
            AddReceiptLine(receipt, goods, 2, 3);
            Exec("UPDATE receipt_detail SET SKU_ID = @sku2 WHERE RECEIPT_ID = @receipt AND LINE_ID = 2", new { receipt, sku2 = goods.Sku2 });
            WithoutArrival(receipt);
            var box = "C" + receipt;
            await Post("BRINEZOService/ReceivingForInspect", new { ReceiptIds = new[] { receipt }, ReceivingInfos = new[] { new { CASE_ID = box, SKU_ID = goods.Sku, ReceivedQty = 2m } } });

            // The whole case is scanned again: its carton of the second SKU comes first.
            var cartons = new[] { new { CASE_ID = box, SKU_ID = goods.Sku2, ReceivedQty = 3m }, new { CASE_ID = box, SKU_ID = goods.Sku, ReceivedQty = 2m } };
            // The rescanned case lists both SKUs under one carton id.
            await Post("BRINEZOService/ReceivingForInspect", new { ReceiptIds = new[] { receipt }, ReceivingInfos = cartons });

            var lines = Rows("SELECT SKU_ID, RECEIVED_QTY FROM receipt_detail WHERE RECEIPT_ID = @receipt ORDER BY LINE_ID", new { receipt });
            Assert.Equal((goods.Sku, 2m), ((string)lines[0]["SKU_ID"], (decimal)lines[0]["RECEIVED_QTY"]));
            Assert.Equal((goods.Sku2, 3m), ((string)lines[1]["SKU_ID"], (decimal)lines[1]["RECEIVED_QTY"]));
            Assert.Equal(40, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receipt", new { receipt })));
        }

        [Fact]
        public async Task K13_BRINEZO_an_order_change_deleting_a_line_lowers_both_totals_and_writes_the_header_and_transport_fields()
        {
            var order = Key("SO");
            var (erp, sku, sku2) = ("E" + order, "A" + order, "B" + order);
            // A manufacture order of 9 = 5 + 4, with both totals at 9, known by its ERP id in
            // EXTERNAL_ORDER_ID2.
            Exec("INSERT INTO shipping_order (SHIPPING_ORDER_ID, EXTERNAL_ORDER_ID2, ORDER_TYPE_SC, ORDER_STATUS_SC, TOTAL_ORDER_QTY, TOTAL_ORIGINAL_QTY) VALUES (@order, @erp, 'manufacture', 10, 9, 9)", new { order, erp });
            Exec("INSERT INTO shipping_order_detail (SHIPPING_ORDER_ID, LINE_ID, SKU_ID, ORDER_QTY, ORIGINAL_QTY, ORDER_STATUS_SC, STOCKUP_STATUS_SC, GROSS_WGT, TOTAL_GROSS_WGT, VOLUME, WARNING_STATUS)"
                 + " VALUES (@order, 1, @sku, 5, 5, 10, 0, 0, 0, 0, 0), (@order, 2, @sku2, 4, 4, 10, 0, 0, 0, 0, 0)", new { order, sku, sku2 });
            Exec("INSERT INTO shipping_transport (SHIPPING_ORDER_ID, VEHICLE_NUMBER) VALUES (@order, 'V1')", new { order });

            // The change names the order by that id, sets its shift and vehicle, and updates the
            // first SKU's line to a quantity of 0.
            var result = await Post("BRINEZOService/UpdateShippingOrder", new { datas = new[] { new { EXTERNAL_ORDER_ID2 = erp, WORK_SHIFT = "N", VEHICLE_NUMBER = "V2", brinezoDetails = new[] { new { chooseWay = "update", SKU_ID = sku, ORDER_QTY = 0m } } } } });

            var answer = Assert.Single((JArray)result);
            // ERROR_MSG becomes the assertion's message if the row is not "Y".
            Assert.True((string)answer["IS_OK"] == "Y", (string)answer["ERROR_MSG"]);
            var totals = Rows("SELECT TOTAL_ORDER_QTY, TOTAL_ORIGINAL_QTY FROM shipping_order WHERE SHIPPING_ORDER_ID = @order", new { order })[0];
            // Both totals drop by the 5 of the removed line: 9 − 5 = 4.
            Assert.Equal((4m, 4m), ((decimal)totals["TOTAL_ORDER_QTY"], (decimal)totals["TOTAL_ORIGINAL_QTY"]));
            // The line set to 0 is deleted, leaving only the second SKU's line.
            Assert.Equal(sku2, Scalar("SELECT GROUP_CONCAT(SKU_ID) FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @order", new { order }));
            Assert.Equal("N", Scalar("SELECT WORK_SHIFT FROM shipping_order WHERE SHIPPING_ORDER_ID = @order", new { order }));
            Assert.Equal("V2", Scalar("SELECT VEHICLE_NUMBER FROM shipping_transport WHERE SHIPPING_ORDER_ID = @order", new { order }));
        }

        [Fact]
        public async Task K14_Mivirio_the_inventory_snapshot_rows_a_charge_was_billed_from_take_its_billing_id()
        {
            var key = Key("");
            Exec("INSERT INTO inventory_history (GUID) VALUES (@a), (@b), (@c)", new { a = "A" + key, b = "B" + key, c = "C" + key });

            // The guids arrive as one comma-separated string naming A and C only.
            await Post("MivirioService/UpdateInventoryHistoryInvoiceId", new { billingId = "BL" + key, guids = "A" + key + ",C" + key });

            Assert.Equal("BL" + key, Scalar("SELECT INV_UDF5 FROM inventory_history WHERE GUID = @id", new { id = "A" + key }));
            // B was not named and keeps no billing id.
            Assert.Null(Scalar("SELECT INV_UDF5 FROM inventory_history WHERE GUID = @id", new { id = "B" + key }));
            Assert.Equal("BL" + key, Scalar("SELECT INV_UDF5 FROM inventory_history WHERE GUID = @id", new { id = "C" + key }));
        }

        [Fact]
        public async Task K14_Mivirio_a_finished_outbound_task_flags_its_pallet_and_a_finished_count_return_task_completes()
        {
            var key = Key("");
            NumberRule("DEVICE_INTERACTIVE_TASK", "DT");
            var (counted, shipped) = ("PA" + key, "PB" + key);
            // Two pallets whose LPN_UDF6 is the key, which the tasks also carry as ORDER_ID.
            Exec("INSERT INTO lpn (LPN_ID, LPN_UDF6) VALUES (@counted, @key), (@shipped, @key)", new { counted, shipped, key });
            // DeviceTask makes one carry task of one line for a pallet and answers the task id.
            // The counted pallet's task has device type "盘点回库", and the shipped pallet's has "出库".
            async Task<string> DeviceTask(string equipment, string lpn) => (string)await Post("DeviceTaskAppService/CreateUdfDeviceTask",
                new { task = new { TASK_TYPE = "Carry", ORDER_ID = key, DEVICE_TYPE = equipment }, taskDetails = new[] { new { LOC = "L1", TO_LOC = "L2", LPN_ID = lpn, QTY = 1m } } });
            var tasks = new[] { await DeviceTask("盘点回库", counted), await DeviceTask("出库", shipped) };
            // Before any result is reported, the completion job is refused with a message naming
            // the task.
            Assert.Contains(tasks[0], await Refusal("MivirioService/AfterDeviceTaskComplete", new { taskId = tasks[0] }));

            // Results are reported in order for both tasks at once: sent to the device, then
            // succeeded.
            foreach (var status in new[] { "SendToDeviceSucceed", "Succeed" })
                await Post("DeviceTaskAppService/SendDeviceTaskResult", new { taskIDs = tasks, status, responseMessage = status });
            foreach (var task in tasks)
                await Post("MivirioService/AfterDeviceTaskComplete", new { taskId = task });

            // Only the outbound task's pallet gets LPN_UDF3 "Y". The count-return pallet is left
            // unset.
            Assert.Equal("Y", Scalar("SELECT LPN_UDF3 FROM lpn WHERE LPN_ID = @shipped", new { shipped }));
            Assert.Null(Scalar("SELECT LPN_UDF3 FROM lpn WHERE LPN_ID = @counted", new { counted }));
        }

        [Fact]
        public async Task K14_Mivirio_launching_an_orders_picks_at_a_port_of_their_zone_makes_each_pallet_its_outbound_device_task_once()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            // The order's two lines are allocated from the builder's pallets Lpn and Lpn2 at
            // data.Loc.
            var order = await data.AllocatedOrder(3, 2);
            // The stacker and dense-storage zone settings (zones before the ';'), and a port in the dense zone of the stock's location group.
            var (port, zone) = ("P" + data.Run, "Z" + data.Run);
            Exec("INSERT INTO sys_setting (SYS_SETTING_ID, IS_AUTHORIZE_ROLE, VALUE) VALUES ('duiDuoJiSettingId', 'N', 'ZDDJ;'), ('miJiSettingId', 'N', 'ZMJ;') ON DUPLICATE KEY UPDATE VALUE = VALUE;"
                 + " INSERT INTO location (LOC, LOC_NAME, IS_ACTIVE, STATUS, VOLUME, Y_COORD) VALUES (@port, @port, 'Y', 'OK', 0, 0);"
                 + " UPDATE location SET ZONE_ID = @zone, LOC_GROUP = @zone, IS_SYS_CREATED = 'N' WHERE LOC IN (@port, @loc)", new { port, zone, loc = data.Loc });
            // The outbound equipment (code 出库, working, one task per location and pallet) and the task numbers.
            NumberRule("DEVICE_INTERACTIVE_TASK", "DT");
            await Post("EquipmentManagementService/SaveEuqipment", new { EQUIPMENT_ID = "出库", EQUIPMENT_CODE = "出库", EQUIPMENT_STATE = "10", EXECUTION_WAY = "20" });

            // The launch answers 2, one task per allocated pallet.
            Assert.Equal(2, (int)await Post("MivirioService/LaunchShippingPickDeviceTask", new { putdownPort = port, shippingOrderId = order }));

            var picks = Rows("SELECT p.IS_CREATE_DEVICE_TASK, p.PICK_UDF3, p.EQUIPMENT_CODE, t.LPN_ID FROM shipping_pick_detail p LEFT JOIN device_interactive_task t ON t.DEVICE_INTERACTIVE_TASK_ID = p.DEVICE_INTERACTIVE_TASK_ID WHERE p.SHIPPING_ORDER_ID = @order ORDER BY p.LPN_ID", new { order });
            // Ordered by pallet id, Lpn2 comes before Lpn, and each pick's joined task names its
            // own pallet.
            Assert.Equal(new[] { data.Lpn2, data.Lpn }, picks.Select(p => (string)p["LPN_ID"]));
            // Both picks are flagged as having a device task, with PICK_UDF3 "Y" and the outbound
            // equipment code.
            Assert.All(picks, p => Assert.Equal(("Y", "Y", "出库"), ((string)p["IS_CREATE_DEVICE_TASK"], (string)p["PICK_UDF3"], (string)p["EQUIPMENT_CODE"])));
            // A second launch for the order is refused, so each pallet gets one task.
            Assert.Equal("分配明细为空", await Refusal("MivirioService/LaunchShippingPickDeviceTask", new { putdownPort = port, shippingOrderId = order }));
        }

        [Fact]
        public async Task K15_Dalvavex_each_order_line_takes_the_first_sku_of_its_substitute_group_and_keeps_its_own_in_the_udf()
        {
            var data = await OutboundData.Create(host);
            var (sku2, _) = SecondSkuStock(data, 1);
            var (group, target) = ("G" + data.Run, "T" + data.Run);
            Exec("UPDATE sku_rule SET SUBSTITUTE_CODE_GROUP = @group WHERE OWNER_ID = @owner", new { group, owner = data.Owner });
            // The group lists a target id of the run first, followed by both ordered SKUs as its
            // second and third members.
            Exec("INSERT INTO sku_replace (SUBSTITUTE_CODE_GROUP, SKU_ID1, SKU_NAME1, SKU_ID2, SKU_ID3) VALUES (@group, @target, @target, @sku1, @sku2)", new { group, target, sku1 = data.Sku, sku2 });
            var order = (string)await data.Post("ShippingOrderService/CreateOrder", new
            {
                SHIPPING_ORDER_ID = "SO" + data.Run, OWNER_ID = data.Owner, ORDER_TYPE_SC = OutboundData.OrderType,
                ShippingOrderDetailList = new[] { new { SKU_ID = data.Sku, ORDER_QTY = 2m }, new { SKU_ID = sku2, ORDER_QTY = 3m } }
            });

            // Each line is processed in a call of its own.
            await Post("DalvavexService/SkuReplacePrcocess", new { shippingOrderId = order, lineId = 1m });
            await Post("DalvavexService/SkuReplacePrcocess", new { shippingOrderId = order, lineId = 2m });

            var lines = Rows("SELECT d.SKU_ID, u.SOD_UDF2 FROM shipping_order_detail d JOIN shipping_detail_udf u ON u.SHIPPING_ORDER_ID = d.SHIPPING_ORDER_ID AND u.LINE_ID = d.LINE_ID WHERE d.SHIPPING_ORDER_ID = @order ORDER BY d.LINE_ID", new { order });
            // Both lines switch to the group's first SKU, and SOD_UDF2 keeps the SKU each line was
            // ordered with.
            Assert.Equal((target, data.Sku), ((string)lines[0]["SKU_ID"], (string)lines[0]["SOD_UDF2"]));
            Assert.Equal((target, sku2), ((string)lines[1]["SKU_ID"], (string)lines[1]["SOD_UDF2"]));
        }

        [Fact]
        public async Task K15_Dalvavex_a_batch_lot_update_sets_the_attributes_of_the_lots_its_filter_selects()
        {
            var goods = NewGoods();
            // NewStock answers the lot of the 3 units it puts at goods.Loc.
            var lot = NewStock(goods, 3, Key("LPN"));
            // A query model that selects stock by location, here every lot at goods.Loc.
            var filter = new { Items = new[] { new { Field = "LOC", Method = "Equal", Value = goods.Loc } } };

            await Post("DalvavexService/UpdateLotAttributeByQeury", new { filter, lotAttribute = new { LOT_ATTR05 = "D05" } });

            Assert.Equal("D05", Scalar("SELECT LOT_ATTR05 FROM lot_attribute WHERE LOT = @lot", new { lot }));
            // OWNER_ID is not in the update and keeps its value.
            Assert.Equal(goods.Owner, Scalar("SELECT OWNER_ID FROM lot_attribute WHERE LOT = @lot", new { lot }));
            var none = new { Items = new[] { new { Field = "LOC", Method = "Equal", Value = "X" + goods.Loc } } };
            // A filter that matches no stock is refused.
            Assert.NotNull(await Refusal("DalvavexService/UpdateLotAttributeByQeury", new { filter = none, lotAttribute = new { LOT_ATTR05 = "D05" } }));
        }

        [Fact]
        public async Task K15_Dalvavex_a_cross_warehouse_delivery_receives_the_orders_lines_and_ships_them_from_the_receipt()
        {
            var data = await OutboundData.Create(host);
            var order = await data.CreateOrder(3, 2);
            // CrossWarehouseReceiving prepares the receiving side and answers the dock the goods
            // pass through. Pick details need a numbering rule of their own.
            var dock = CrossWarehouseReceiving(data);
            InboundData.NumberRule("SHIPPING_PICK_DETAIL", "PK");

            await Post("DalvavexService/CrossWarehouseDelivery", new { id = order });

            // The receipt made for the delivery carries the order id as its external receipt id.
            var receipt = (string)Scalar("SELECT RECEIPT_ID FROM receipt WHERE EXTERNAL_RECEIPT_ID = @order", new { order });
            // Each order line is received in full, 3 and 2, at status 40.
            Assert.Equal(new[] { (data.Sku, 3m, 40), (data.Sku2, 2m, 40) }, Rows("SELECT SKU_ID, RECEIVED_QTY, RECEIPT_STATUS_SC FROM receipt_detail WHERE RECEIPT_ID = @receipt ORDER BY LINE_ID", new { receipt })
                .ConvertAll(l => ((string)l["SKU_ID"], (decimal)l["RECEIVED_QTY"], Convert.ToInt32(l["RECEIPT_STATUS_SC"]))));
            var header = Rows("SELECT r.RECEIPT_STATUS_SC, r.TOTAL_RECEIVED_QTY, p.PROCESS_STATUS FROM receipt r JOIN receipt_process_list p ON p.RECEIPT_ID = r.RECEIPT_ID AND p.EXECUTE_RPSTEP_SC = 40 WHERE r.RECEIPT_ID = @receipt", new { receipt })[0];
            // The header is at 40 with 3 + 2 = 5 received, and its receiving step (40) is at 30.
            Assert.Equal((40, 5m, 30), (Convert.ToInt32(header["RECEIPT_STATUS_SC"]), (decimal)header["TOTAL_RECEIVED_QTY"], Convert.ToInt32(header["PROCESS_STATUS"])));
            // The order lines are shipped in full with nothing left picked, both at 60.
            Assert.Equal(new[] { (3m, 0m, 60), (2m, 0m, 60) }, Rows("SELECT SHIPPED_QTY, PICKED_QTY, ORDER_STATUS_SC FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @order ORDER BY LINE_ID", new { order })
                .ConvertAll(l => ((decimal)l["SHIPPED_QTY"], (decimal)l["PICKED_QTY"], Convert.ToInt32(l["ORDER_STATUS_SC"]))));
            // Each line's pick ships its whole quantity from the dock.
            Assert.Equal(new[] { (dock, 3m), (dock, 2m) }, Rows("SELECT LOC, SHIPPED_QTY FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @order ORDER BY ORDER_LINE_ID", new { order }).ConvertAll(p => ((string)p["LOC"], (decimal)p["SHIPPED_QTY"])));
            Assert.Equal(60, Convert.ToInt32(Scalar("SELECT ORDER_STATUS_SC FROM shipping_order WHERE SHIPPING_ORDER_ID = @order", new { order })));
            // The received lots went in and out again.
            Assert.Equal(new[] { 0m, 0m }, Rows("SELECT l.INV_QTY FROM inv_lot l JOIN receipt_detail_history h ON h.LOT = l.LOT WHERE h.RECEIPT_ID = @receipt", new { receipt }).ConvertAll(l => (decimal)l["INV_QTY"]));
            // A second delivery of the same order is refused with a message naming the order.
            Assert.Contains(order, await Refusal("DalvavexService/CrossWarehouseDelivery", new { id = order }));
        }

        [Fact]
        public async Task K16_Dorletix_lpn_receiving_receives_a_valid_order_after_an_order_with_an_unknown_lpn()
        {
            ReceivingRules();
            var goods = NewGoods();
            // bad is new (status 10) and expects 2. good is part received (status 35), created
            // with 1 of 3 received.
            var (bad, good) = (NewReceipt(goods, 10, expected: 2, palletized: false), NewReceipt(goods, 35, expected: 3, received: 1, palletized: false));
            foreach (var receipt in new[] { bad, good })
            {
                WithoutArrival(receipt);
                // Each receipt's external id is "E" + its id, and its line's pallet is "P" + its
                // id.
                Exec("UPDATE receipt SET EXTERNAL_RECEIPT_ID = @ext WHERE RECEIPT_ID = @receipt; UPDATE receipt_detail SET EXTERNAL_RECEIPT_ID = @ext, LPN_ID = @lpn WHERE RECEIPT_ID = @receipt", new { receipt, ext = "E" + receipt, lpn = "P" + receipt });
            }

            // bad comes first in the import, with a pallet its line does not have.
            var result = (JArray)await Post("DorletixService/ReceivingForLpn", new { ReceivingImports = new[] { new { EXTERNAL_ID = "E" + bad, LPN_ID = "X" + bad }, new { EXTERNAL_ID = "E" + good, LPN_ID = "P" + good } } });

            // Only the unknown pallet comes back as a failed line.
            Assert.Equal(new[] { "X" + bad }, result.Select(r => (string)r["DATA_LINE_ID"]).ToArray());
            // bad receives nothing, and good's line reads 2 received, up from the 1 it was created
            // with, although the failure came first.
            Assert.Equal(0m, (decimal)Scalar("SELECT RECEIVED_QTY FROM receipt_detail WHERE RECEIPT_ID = @bad", new { bad }));
            Assert.Equal(2m, (decimal)Scalar("SELECT RECEIVED_QTY FROM receipt_detail WHERE RECEIPT_ID = @good", new { good }));
        }

        [Fact]
        public async Task K15_Dalvavex_a_cross_warehouse_delivery_of_two_lines_of_one_sku_ships_both_lines()
        {
            var data = await OutboundData.Create(host);
            var order = "SO" + data.Run;
            // Two lines of the one SKU, told apart by INV_ATTR_01 "A" and "B".
            Assert.Equal(order, (string)await data.Post("ShippingOrderService/CreateOrder", new
            {
                SHIPPING_ORDER_ID = order, OWNER_ID = data.Owner, ORDER_TYPE_SC = OutboundData.OrderType,
                ShippingOrderDetailList = new[] { new { SKU_ID = data.Sku, ORDER_QTY = 3m, INV_ATTR_01 = "A" }, new { SKU_ID = data.Sku, ORDER_QTY = 2m, INV_ATTR_01 = "B" } }
            }));
            var dock = CrossWarehouseReceiving(data);
            InboundData.NumberRule("SHIPPING_PICK_DETAIL", "PK");

            await Post("DalvavexService/CrossWarehouseDelivery", new { id = order });

            // Both lines ship in full, 3 and 2, not only the first line of the SKU.
            Assert.Equal(new[] { (3m, 60), (2m, 60) }, Rows("SELECT SHIPPED_QTY, ORDER_STATUS_SC FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @order ORDER BY LINE_ID", new { order })
                .ConvertAll(l => ((decimal)l["SHIPPED_QTY"], Convert.ToInt32(l["ORDER_STATUS_SC"]))));
            Assert.Equal(new[] { (dock, 3m), (dock, 2m) }, Rows("SELECT LOC, SHIPPED_QTY FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @order ORDER BY ORDER_LINE_ID", new { order }).ConvertAll(p => ((string)p["LOC"], (decimal)p["SHIPPED_QTY"])));
            Assert.Equal(60, Convert.ToInt32(Scalar("SELECT ORDER_STATUS_SC FROM shipping_order WHERE SHIPPING_ORDER_ID = @order", new { order })));
        }

        [Fact]
        public async Task K16_Dorletix_a_location_that_takes_no_mixed_lots_refuses_stock_of_two_lots_and_takes_one()
        {
            var goods = NewGoods();
            NewStock(goods, 1, Key("LPN"));
            var target = Key("L");
            // A target location that takes mixed SKUs (IS_MIXSKU "Y") but not mixed lots
            // (IS_MIXLOT "N").
            Exec("INSERT INTO location (LOC, LOC_NAME, IS_ACTIVE, STATUS, IS_MIXSKU, IS_MIXLOT, VOLUME, Y_COORD) VALUES (@target, @target, 'Y', 'OK', 'Y', 'N', 0, 0)", new { target });
            // Search selects stock by its location.
            object Search(string loc) => new { QueryModel = new { Items = new[] { new { Field = "LOC", Method = "Equal", Value = loc } } } };

            // With one lot at goods.Loc, the check passes.
            await Post("DorletixService/CheckLocAllowMixLot", new { search = Search(goods.Loc), loc = target });
            NewStock(goods, 1, Key("LPN"));
            // After a second NewStock at goods.Loc, the search spans two lots, and the check is
            // refused with a message naming the target.
            Assert.Contains(target, await Refusal("DorletixService/CheckLocAllowMixLot", new { search = Search(goods.Loc), loc = target }));
        }

        [Fact]
        public async Task K16_Dorletix_allocate_and_pick_by_order_picks_each_line_from_the_package_of_its_sku()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(5);
            // SecondSkuStock adds another SKU of the owner with 4 on pallet lpn2.
            var (sku2, lpn2) = SecondSkuStock(data, 4);
            var order = (string)await data.Post("ShippingOrderService/CreateOrder", new
            {
                SHIPPING_ORDER_ID = "SO" + data.Run, OWNER_ID = data.Owner, ORDER_TYPE_SC = OutboundData.OrderType,
                ShippingOrderDetailList = new[] { new { SKU_ID = data.Sku, ORDER_QTY = 2m }, new { SKU_ID = sku2, ORDER_QTY = 3m } }
            });

            // Both lines are sent with data.Lpn. The first SKU's line is allocated and picked,
            // while the other is answered "N" with a message naming the pallet.
            var first = (JArray)await Post("DorletixService/AllcationAndPickByOrderID", new { shippingOrderID = order, LineID = new[] { 1m, 2m }, lpn = data.Lpn });
            Assert.Equal(new[] { "Y", "N" }, new[] { (string)first[0]["IS_OK"], (string)first[1]["IS_OK"] });
            Assert.Contains(data.Lpn, (string)first[1]["ERROR_MSG"]);
            Assert.Equal("Y", (string)((JArray)await Post("DorletixService/AllcationAndPickByOrderID", new { shippingOrderID = order, LineID = new[] { 2m }, lpn = lpn2 }))[0]["IS_OK"]);

            var picks = Rows("SELECT ORDER_LINE_ID, LPN_ID, PICKED_QTY FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @order ORDER BY ORDER_LINE_ID", new { order });
            Assert.Equal((1m, data.Lpn, 2m), ((decimal)picks[0]["ORDER_LINE_ID"], (string)picks[0]["LPN_ID"], (decimal)picks[0]["PICKED_QTY"]));
            Assert.Equal((2m, lpn2, 3m), ((decimal)picks[1]["ORDER_LINE_ID"], (string)picks[1]["LPN_ID"], (decimal)picks[1]["PICKED_QTY"]));
            // The order's total picked is 2 + 3 = 5.
            Assert.Equal(5m, Scalar("SELECT TOTAL_PICKED_QTY FROM shipping_order WHERE SHIPPING_ORDER_ID = @order", new { order }));
            // lpn2 keeps 4 − 3 = 1.
            Assert.Equal(1m, Scalar("SELECT INV_QTY FROM inv_lot_loc_lpn_case WHERE LPN_ID = @lpn2 AND LOC = @loc", new { lpn2, loc = data.Loc }));
        }

        [Fact]
        public async Task K17_DORLERIX_each_customers_gross_weight_of_a_wave_is_stored_on_its_orders_wave_lines_and_transports()
        {
            var wave = Key("W");
            var (first, second) = (Key("C"), Key("C"));
            // WaveOrder puts an order on the wave at the given line, for a customer with a gross
            // weight. The first customer's orders weigh 10.5 and 4.5, the second customer's 3.
            var orders = new[] { WaveOrder(wave, 1, first, 10.5m), WaveOrder(wave, 2, first, 4.5m), WaveOrder(wave, 3, second, 3m) };

            await Post("DORLERIXService/UpdateTotalGrossWGTByWaveId", new { waveId = wave });

            var lines = Rows("SELECT d.WD_UDF1, t.CONTAINER_QTY FROM wave_detail d JOIN shipping_transport t ON t.SHIPPING_ORDER_ID = d.SHIPPING_ORDER_ID WHERE d.WAVE_ID = @wave ORDER BY d.LINE_ID", new { wave });
            // Every order of a customer gets the customer's total: 10.5 + 4.5 = 15 for both of the
            // first customer's, and 3 for the second's, stored in WD_UDF1 as text with six
            // decimals.
            Assert.Equal(new[] { "15.000000", "15.000000", "3.000000" }, lines.ConvertAll(l => (string)l["WD_UDF1"]));
            // The same totals are stored as each order's transport CONTAINER_QTY.
            Assert.Equal(new[] { 15m, 15m, 3m }, lines.ConvertAll(l => (decimal)l["CONTAINER_QTY"]));
        }

        [Fact]
        public async Task K17_Garrino_a_pallet_of_one_sku_over_two_receipt_lines_fills_the_first_and_puts_the_rest_on_the_second()
        {
            var goods = NewGoodsOfTwo();
            // Two arrived lines of the same SKU, 3 each.
            var receipt = await Arrived(host.Client, goods, (goods.Sku, 3m), (goods.Sku, 3m));
            var lpn = Key("LP");

            await Post("GarrinoService/SaveReceiptLpn", new { ReceiptDetailLpnDtos = new[] { new { RECEIPT_ID = receipt, LPN_ID = lpn, SKU_ID = goods.Sku, PALLETIZED_QTY = 5m } } });

            var lines = Rows("SELECT PALLETIZED_QTY FROM receipt_detail WHERE RECEIPT_ID = @receipt ORDER BY LINE_ID", new { receipt });
            Assert.Equal(new[] { 3m, 2m }, lines.ConvertAll(l => (decimal)l["PALLETIZED_QTY"]));
            // A pallet of a SKU that is on no line of the receipt is refused.
            Assert.NotNull(await Refusal("GarrinoService/SaveReceiptLpn", new { ReceiptDetailLpnDtos = new[] { new { RECEIPT_ID = receipt, LPN_ID = Key("LP"), SKU_ID = "X" + goods.Sku, PALLETIZED_QTY = 1m } } }));
        }

        [Fact]
        public async Task K17_ElroRen_a_sales_order_from_the_ims_is_stored_with_its_two_lines_and_an_unknown_owner_is_reported()
        {
            var data = await OutboundData.Create(host);
            // The owner's order-source settings are all "Y" here, unlike the "N" of the batch-save
            // facts.
            Exec("UPDATE owner_op_setting SET IS_SO = 'Y', IS_EDI = 'Y', IS_IMPORT = 'Y', IS_OMS = 'Y' WHERE OWNER_ID = @owner", new { owner = data.Owner });
            NumberRule("SHIPPING_ORDER", "SO");
            var external = Key("IMS");
            // Sale builds a one-order batch with lines of 2 and 3 of the owner's SKUs, for the
            // owner it is given.
            object Sale(string owner) => new[] { new { shippingOrderEditDTO = new { EXTERNAL_ORDER_ID = external, OWNER_ID = owner, ORDER_TYPE_SC = OutboundData.OrderType },
                shippingOrderDetailEditDTOs = new[] { new { LINE_ID = 1m, SKU_ID = data.Sku, ORDER_QTY = 2m }, new { LINE_ID = 2m, SKU_ID = data.Sku2, ORDER_QTY = 3m } } } };

            // An unknown owner is answered with Type false in the body instead of a refusal.
            Assert.False((bool)((JArray)await Post("ElroRenService/SalesShippingOrder", Sale("X" + data.Owner)))[0]["Type"]);
            var result = ((JArray)await Post("ElroRenService/SalesShippingOrder", Sale(data.Owner)))[0];

            // Message is shown as the assertion's message if Type is false.
            Assert.True((bool)result["Type"], (string)result["Message"]);
            var order = (string)result["Id"];
            // The order keeps the external id and the owner, and it stands at status 10.
            Assert.Equal((external, data.Owner, 10), ((string)Scalar("SELECT EXTERNAL_ORDER_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @order", new { order }),
                (string)Scalar("SELECT OWNER_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @order", new { order }), Convert.ToInt32(Scalar("SELECT ORDER_STATUS_SC FROM shipping_order WHERE SHIPPING_ORDER_ID = @order", new { order }))));
            var lines = Rows("SELECT SKU_ID, ORDER_QTY FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @order ORDER BY LINE_ID", new { order });
            Assert.Equal(new[] { (data.Sku, 2m), (data.Sku2, 3m) }, lines.ConvertAll(l => ((string)l["SKU_ID"], (decimal)l["ORDER_QTY"])));
        }

        [Fact]
        public async Task K17_JALDAREN_a_closed_order_taken_off_its_wave_loses_its_wave_line_and_its_wave_link()
        {
            var wave = Key("W");
            Exec("INSERT INTO wave (WAVE_ID, WAVE_STATUS_SC) VALUES (@wave, '10')", new { wave });
            var closed = WaveOrder(wave, 1, Key("C"), 0m);
            var open = WaveOrder(wave, 2, Key("C"), 0m);
            // The first order is closed (150), and the second stays open.
            Exec("UPDATE shipping_order SET ORDER_STATUS_SC = 150 WHERE SHIPPING_ORDER_ID = @closed", new { closed });

            await Post("JALDARENService/DeleteWaveDetail", new { waveid = wave, shippingOrderList = new[] { closed } });

            // Neither order is deleted by taking one off the wave.
            Assert.Equal(new[] { closed, open }, new[] { closed, open }.Select(o => (string)Scalar("SELECT SHIPPING_ORDER_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @o", new { o })));
            // The closed order's link to the wave is cleared.
            Assert.Null(Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @closed", new { closed }));
            // Only the open order remains on the wave.
            Assert.Equal(open, Scalar("SELECT SHIPPING_ORDER_ID FROM wave_detail WHERE WAVE_ID = @wave", new { wave }));
        }

        [Fact]
        public async Task K17_SOLTETOR_a_shipping_reason_is_written_on_the_order_lines_it_names()
        {
            var order = ShippingOrder(2);

            await Post("SOLTETORService/ConfirmShippingOrderReason", new { shippingOrderId = order, reasons = new[] { new { LINE_IDS = new[] { 2m }, REASON = "late" } } });

            Assert.Null(Scalar("SELECT BUYER_PO FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @order AND LINE_ID = 1", new { order }));
            Assert.Equal("late", Scalar("SELECT BUYER_PO FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @order AND LINE_ID = 2", new { order }));
        }

        [Fact]
        public async Task K17_SOLTETOR_a_scanned_case_lists_its_open_stockup_lines_and_one_without_any_is_refused()
        {
            var data = await OutboundData.Create(host);
            await data.StockupFlow();
            // The stock-up rule tracks the pallet, so each stock-up line names the case (LPN) it takes its goods from.
            Exec("UPDATE stockup_rule SET IS_ACTIVE = 'Y' WHERE STOCKUP_RULE_ID = @r; INSERT INTO stockup_rule_detail (STOCKUP_RULE_ID, FIELD_ID, IS_STOCKUP_TRACKING) VALUES (@r, 'LPN_ID', 'Y')", new { r = "SR" + data.Run });
            await data.Stock(10);
            var order = await data.CreateOrder(4, 3);
            // Stock-up must leave no failed order.
            Assert.DoesNotContain((JArray)await data.Post("OutboundInfoService/AutoStockup", new { shippingorderids = order }), r => (string)r["IS_OK"] == "N");
            // Scan sets the case id, then asks for that case's open stock-up lines.
            object[] Scan(string caseId) => new object[] { new { method = "SetParam", args = new { caseId } }, new { method = "CheckAndGetStockupDetailByCaseId" } };

            foreach (var (caseId, sku, qty) in new[] { (data.Lpn, data.Sku, 4m), (data.Lpn2, data.Sku2, 3m) })
            {
                // Each pallet has exactly one open line: the first SKU's 4 on Lpn and the second
                // SKU's 3 on Lpn2, none of them picked yet.
                var line = Assert.Single((JArray)await Post("SOLTETORService", Scan(caseId)));
                Assert.Equal((order, caseId, sku, qty, 0m), ((string)line["SHIPPING_ORDER_ID"], (string)line["LPN_ID"], (string)line["SKU_ID"], (decimal)line["STOCKUP_QTY"], (decimal)line["PICKED_QTY"]));
            }
            // An unknown case is refused with a message naming it.
            Assert.Contains("X" + data.Lpn, await Refusal("SOLTETORService", Scan("X" + data.Lpn)));
        }

        [Fact]
        public async Task K17_MIBENEX_cancelling_the_shipped_history_of_two_lines_takes_off_a_kept_line_only_its_own_shipped_qty()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            // A second pallet of 2 of the SKU in the same location: the line of 12 is picked from both pallets.
            var lpn = "X" + data.Run;
            // The added pallet's 2 are also added to the lot's total in inv_lot, so the lot now
            // holds 10 + 2 = 12, matching its location rows.
            Exec("INSERT INTO inv_lot_loc_lpn_case (LOT, KEY_LOT, LOC, LPN_ID, CASE_ID, OWNER_ID, SKU_OWNER_ID, SKU_ID, INV_QTY, ALLOCATED_QTY, HOLD_QTY, PICKED_QTY, PUTAWAY_QTY, STOCKUP_QTY, TAKEUP_QTY, BATCH, STATUS, WH_ID, CREATED_DATE)"
                 + " VALUES (@lot, CONCAT('K', @lot), @loc, @lpn, '*', @owner, @owner, @sku, 2, 0, 0, 0, 0, 0, 0, 0, 'OK', 'T1.W1', NOW()); UPDATE inv_lot SET INV_QTY = INV_QTY + 2 WHERE LOT = @lot",
                new { lot = data.Lot, loc = data.Loc, lpn, owner = data.Owner, sku = data.Sku });
            var (order, _) = await data.PickedOrder(12, 3);
            // The second pallet's 2 of line 1 and the 3 of line 2 are shipped; line 1 keeps 10 picked.
            var shipped = Rows("SELECT PICK_ID FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @order AND LPN_ID IN (@lpn, @lpn2)", new { order, lpn, lpn2 = data.Lpn2 }).Select(r => (string)r["PICK_ID"]).ToArray();
            await Post("ShippingPickService/Shipping", new { pickIds = shipped });
            var histories = Rows("SELECT SHIPPING_HISTORY_ID FROM shipping_detail_history WHERE SHIPPING_ORDER_ID = @order", new { order }).Select(r => (string)r["SHIPPING_HISTORY_ID"]).ToArray();
            // One shipping history per shipped pick, two in all.
            Assert.Equal(2, histories.Length);

            await Post("MIBENEXService/CancelShippingAndDelDetail", new { ids = histories });

            Assert.Equal(10m, data.Line(order, 1, "ORDER_QTY"));
            Assert.Null(Scalar("SELECT LINE_ID FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @order AND LINE_ID = 2", new { order }));
        }

        [Fact]
        public async Task K18_Telvovik_receiving_a_sku_without_lot_attributes_fills_its_first_line_and_puts_the_rest_on_the_second()
        {
            var goods = NewGoodsOfTwo(palletized: false);
            // Two arrived lines of the one SKU, 3 and 2.
            var receipt = await Arrived(host.Client, goods, (goods.Sku, 3m), (goods.Sku, 2m));

            await Post("TelvovikService/ReceivingBySku", new { receiptId = receipt, skuId = goods.Sku, toLoc = goods.Dock, qty = 5m });

            Assert.Equal(new[] { 3m, 2m }, Rows("SELECT RECEIVED_QTY FROM receipt_detail WHERE RECEIPT_ID = @receipt ORDER BY LINE_ID", new { receipt })
                .ConvertAll(l => (decimal)l["RECEIVED_QTY"]));
        }

        [Fact]
        public async Task K18_Jalvovik_two_serials_pushed_one_of_a_lot_no_receipt_line_has_are_both_stored_and_the_others_receipt_is_answered()
        {
            var goods = NewGoodsOfTwo();
            var lot = Key("XL");
            // A receipt of 4 of the first SKU whose line carries the run's external lot.
            var created = Assert.Single((JArray)await Post("ReceiptAppService/CreateReceiptAsPossible", new
            {
                editDTOs = new[] { new { OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual", ReceiptDetailList = new[] { new { SKU_ID = goods.Sku, EXPECTED_QTY = 4m, UOM_ID = "EA", EXTERNAL_LOT = lot } } } }
            }));
            var receipt = (string)created["DATA_ID"];
            var (known, unknown) = (Key("SG"), Key("SG"));

            // The second serial names its receipt, but its external lot is on none of the receipt's lines.
            var answer = (JArray)await Post("BaseInfoService/JALVOVIKAddReceiptSerial", new
            {
                args = new object[]
                {
                    new { SERIAL_GUID = known, SERIAL_NO = known, EXTERNAL_LOT = lot, SKU_ID = goods.Sku, LPN_ID = "LPA", LOC = goods.Dock, RECEIPT_SERIAL_UDF3 = "2", WH_ID = Warehouse },
                    new { SERIAL_GUID = unknown, SERIAL_NO = unknown, EXTERNAL_LOT = lot + "X", RECEIPT_ID = receipt, SKU_ID = goods.Sku, LPN_ID = "LPB", LOC = goods.Loc, RECEIPT_SERIAL_UDF3 = "3", WH_ID = Warehouse }
                },
                lotAttributeDTOs = new object[0]
            });

            // The answer has one summary row, for the receipt: at the first serial's location,
            // with the lot as EXTERNAL_RECEIPT_ID2 and an expected total of 2.
            var summary = Assert.Single(answer);
            Assert.Equal((receipt, goods.Dock, lot, 2m), ((string)summary["RECEIPT_ID"], (string)summary["DOMAIN_NAME"], (string)summary["EXTERNAL_RECEIPT_ID2"], (decimal)summary["TOTAL_EXPECTED_QTY"]));
            var serials = Rows("SELECT SERIAL_GUID, RECEIPT_ID, RECEIPT_LINE_ID FROM receipt_serial_detail WHERE SERIAL_GUID IN (@known, @unknown)", new { known, unknown });
            Assert.Equal(new[] { (known, receipt, (decimal?)1m), (unknown, receipt, null) }.OrderBy(s => s.Item1),
                serials.Select(s => ((string)s["SERIAL_GUID"], (string)s["RECEIPT_ID"], (decimal?)s["RECEIPT_LINE_ID"])).OrderBy(s => s.Item1));
        }

        [Fact]
        public async Task K18_TELTETEC_two_pallets_moved_at_once_take_their_stock_to_their_new_location()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(5);
            var to = "M" + data.Loc;
            // A new active location at level 1 to receive both pallets.
            Exec("INSERT INTO location (LOC, LOC_NAME, IS_ACTIVE, STATUS, VOLUME, Y_COORD, LOC_LEVEL) VALUES (@to, @to, 'Y', 'OK', 0, 0, 1)", new { to });
            NumberRule("INV_MOVE", "MV");
            await SysCodes(host.Client, "MoveStatus", 10, 20, 30, 40, 50, 60, 70, 150);
            // Move gives one pallet its from and to positions, with the same slot number on both
            // sides.
            object Move(string lpn, string position) => new { LPN_ID = lpn, FROM_POSITION = new { LOC = data.Loc, POSITION = position }, TO_POSITION = new { LOC = to, POSITION = position } };

            await Post("TELTETECService/MultipleLpnMove", new { LpnMoveDTOs = new[] { Move(data.Lpn, "1"), Move(data.Lpn2, "2") } });

            var stock = Rows("SELECT LPN_ID, LOC, INV_QTY FROM inv_lot_loc_lpn_case WHERE LPN_ID IN (@a, @b) AND INV_QTY > 0 ORDER BY LPN_ID", new { a = data.Lpn, b = data.Lpn2 });
            // Each pallet's 5 now sit at the new location. Ordered by pallet id, Lpn2 comes first.
            Assert.Equal(new[] { (data.Lpn2, to, 5m), (data.Lpn, to, 5m) }, stock.ConvertAll(r => ((string)r["LPN_ID"], (string)r["LOC"], (decimal)r["INV_QTY"])));
            // One move detail per pallet, from the old location to the new one.
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM inv_move_detail WHERE LPN_ID IN (@a, @b) AND LOC = @from AND TO_LOC = @to", new { a = data.Lpn, b = data.Lpn2, from = data.Loc, to }));
        }

        [Fact]
        public async Task K18_SYVITIX_a_putaway_confirm_hold_of_two_held_pallets_holds_each_pallets_stock_on_its_own_lpn()
        {
            var goods = NewGoodsOfTwo();
            PutawayRule(goods);
            // Both lines carry SKU property "HOLD", 4 of the first SKU and 3 of the second.
            var created = Assert.Single((JArray)await Post("ReceiptAppService/CreateReceiptAsPossible", new
            {
                editDTOs = new[] { new { OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual",
                    ReceiptDetailList = new[] { new { SKU_ID = goods.Sku, EXPECTED_QTY = 4m, UOM_ID = "EA", SKU_PROPERTY = "HOLD" }, new { SKU_ID = goods.Sku2, EXPECTED_QTY = 3m, UOM_ID = "EA", SKU_PROPERTY = "HOLD" } } } }
            }));
            var receiptId = (string)created["DATA_ID"];
            await Post("ArrivalService/BatchExecute", new { datas = new[] { new { RECEIPT_ID = receiptId } } });
            await ReceiveOnPallets(host.Client, goods, receiptId);
            // Putaway and then its confirm; every result must be "Y", or the failing step's error
            // is shown.
            foreach (var step in new[] { "ReceiptPutawayAppService/AutoPutawayAsPossible", "ReceiptPutawayAppService/AutoConfirmAsPossible" })
                Assert.All((JArray)await Post(step, new { receiptId }), r => Assert.True((string)r["IS_OK"] == "Y", step + ": " + (string)r["ERROR_MSG"]));
            // The first pallet of each SKU: Sku's pallet of 2 and Sku2's pallet of 2.
            var tasks = Rows("SELECT GUID, SKU_ID, TO_LPN_ID, PUTAWAY_QTY FROM putaway_task_detail WHERE RECEIPT_ID = @receiptId AND PUTAWAY_QTY = 2 ORDER BY SKU_ID, TO_LPN_ID", new { receiptId })
                .GroupBy(t => (string)t["SKU_ID"]).Select(g => g.First()).ToList();
            // One pallet task of 2 for each SKU.
            Assert.Equal(2, tasks.Count);
            NumberRule("INV_HOLD", "HD");

            // Each chosen task is confirmed with a hold, one call per task.
            foreach (var task in tasks)
                await Post("SYVITIXService/PutawayConfirmInvHold", new { guid = (string)task["GUID"] });

            var holds = Rows("SELECT SKU_ID, LOC, LPN_ID, HOLD_QTY FROM inv_hold WHERE SKU_ID IN (@a, @b) ORDER BY SKU_ID", new { a = goods.Sku, b = goods.Sku2 });
            // One hold per pallet at goods.Loc, on the task's target pallet, for its 2. Both sides
            // are ordered by SKU.
            Assert.Equal(tasks.Select(t => ((string)t["SKU_ID"], goods.Loc, (string)t["TO_LPN_ID"], 2m)), holds.Select(h => ((string)h["SKU_ID"], (string)h["LOC"], (string)h["LPN_ID"], (decimal)h["HOLD_QTY"])));
            foreach (var task in tasks)
                Assert.Equal(2m, (decimal)Scalar("SELECT HOLD_QTY FROM vinventory WHERE LOC = @loc AND LPN_ID = @lpn", new { loc = goods.Loc, lpn = (string)task["TO_LPN_ID"] }));
        }

        [Fact]
        public async Task K18_MelveTia_deleting_an_open_delivery_request_gives_its_qty_back_to_the_contract()
        {
            var key = Key("");
            // A contract with 50 of its 100 already appointed.
            Exec("INSERT INTO purchase_contract (CGHTQDID, APPOINTMENT_QTY, PURCHASE_QTY, APPOINTMENT_STATUS) VALUES (@c, 50, 100, 20)", new { c = "C" + key });
            // An open request of 30 (status 10) and an audited request of 20 (status 20) against
            // the contract.
            Exec("INSERT INTO delivery_request (GUID, CGHTQDID, CURRENT_SEND_QTY, DELIVERY_REQUEST_STATUS) VALUES (@open, @c, 30, 10), (@audited, @c, 20, 20)",
                new { open = "D" + key, audited = "E" + key, c = "C" + key });

            var results = (JArray)await Post("MelveTiaService/DeleteDeliveryRequest", new[] { "D" + key, "E" + key });

            // Only the open request is deleted; the audited one is answered "N" and stays.
            Assert.Equal("Y", (string)results[0]["IS_OK"]);
            Assert.Equal("N", (string)results[1]["IS_OK"]);
            Assert.Equal("E" + key, Assert.Single(Rows("SELECT GUID FROM delivery_request WHERE CGHTQDID = @c", new { c = "C" + key }))["GUID"]);
            // The deleted request's 30 goes back to the contract: 50 − 30 = 20 appointed.
            Assert.Equal(20m, Scalar("SELECT APPOINTMENT_QTY FROM purchase_contract WHERE CGHTQDID = @c", new { c = "C" + key }));
        }

        [Fact]
        public async Task K19_Fennoza_a_container_arrival_marks_the_running_putaway_tasks_of_its_location_group()
        {
            var goods = NewGoodsOfTwo();
            PutawayRule(goods);
            ReceivedIntoPutaway(goods);
            var group = Key("G");
            // The dock is put in a location group of the run, whose id is then sent as the
            // container code.
            Exec("UPDATE location SET LOC_GROUP = @group WHERE LOC = @dock", new { group, dock = goods.Dock });
            // Two receipts of two pallets each.
            var (running, done) = (await ReceivedPallets(host.Client, goods, Key("LA"), Key("LB")), await ReceivedPallets(host.Client, goods, Key("LC"), Key("LD")));
            // running gets putaway tasks but no confirm.
            await Post("ReceiptPutawayAppService/AutoPutawayAsPossible", new { receiptId = running });
            // done is put away and confirmed.
            foreach (var step in new[] { "ReceiptPutawayAppService/AutoPutawayAsPossible", "ReceiptPutawayAppService/AutoConfirmAsPossible" })
                await Post(step, new { receiptId = done });

            await Post("FennozaService/UpdatePutawayTaskDetailByContainerCode", new { containerCode = group });

            var tasks = Rows("SELECT RECEIPT_ID, PT_STATUS_SC, PTD_UDF2 FROM putaway_task_detail WHERE RECEIPT_ID IN (@running, @done)", new { running, done });
            // Four tasks, two per receipt.
            Assert.Equal(4, tasks.Count);
            // Each of running's tasks is marked in PTD_UDF2 with the container-arrival text.
            Assert.All(tasks.Where(t => (string)t["RECEIPT_ID"] == running), t => Assert.Contains("Y-箱子到达", (string)t["PTD_UDF2"]));
            // done's tasks stay at status 30 and unmarked.
            Assert.All(tasks.Where(t => (string)t["RECEIPT_ID"] == done), t => Assert.Equal((30, null), (Convert.ToInt32(t["PT_STATUS_SC"]), (string)t["PTD_UDF2"])));
            // A second arrival for the same group is refused with a message naming the group.
            Assert.Contains(group, await Refusal("FennozaService/UpdatePutawayTaskDetailByContainerCode", new { containerCode = group }));
        }

        [Fact]
        public async Task K19_Mitano_the_received_pallets_of_an_orders_device_task_are_pushed_to_the_wcs_at_its_docks()
        {
            var goods = NewGoodsOfTwo();
            var receipt = await ReceiveOnPallets(host.Client, goods);
            // The receipt's pallets of the first SKU, sorted by id.
            var pallets = Rows("SELECT DISTINCT LPN_ID FROM receipt_detail_history WHERE RECEIPT_ID = @receipt AND SKU_ID = @sku ORDER BY LPN_ID", new { receipt, sku = goods.Sku }).ConvertAll(r => (string)r["LPN_ID"]);
            // The order comes from a fresh outbound builder and serves as the device task's order.
            var order = await (await OutboundData.Create(host)).CreateOrder(2);
            NumberRule("DEVICE_INTERACTIVE_TASK", "DT");
            var dock = goods.Loc;
            // Each task line carries one pallet of 2 from goods.Dock to goods.Loc, the location
            // later pushed to the WCS as Locs.
            object Line(string lpn) => new { LOC = goods.Dock, TO_LOC = dock, LPN_ID = lpn, ORDER_ID = order, QTY = 2m };
            await Post("DeviceTaskAppService/CreateUdfDeviceTask", new { task = new { TASK_TYPE = "Carry", ORDER_ID = order }, taskDetails = pallets.Select(Line) });
            var push = new { shippingOrderId = order, Locs = new[] { dock }, dock = "D1", priority = "1", destination = "OUT" };
            // Before any task line is reported received, the push finds no pallet to send and is
            // refused.
            Assert.Equal("没有可以下发的托盘", await Refusal("MitanoService/PushTaskToWCS", push));

            // The WCS reports the order's task lines received (DeviceExcuteStatus.Received) through the task console.
            await Post("DeviceTaskAppService/ModifyTaskControlProcess", new { taskOptionsDto = new { OrderId = order, ExcuteStatus = "Received" }, IsSearchOpenStatus = true, IsCheckProcess = false, isReverseProcess = false });
            // After the received report, the push answers one result row.
            var pushed = Assert.Single((JArray)await Post("MitanoService/PushTaskToWCS", push));

            Assert.Equal("Y", (string)pushed["IS_OK"]);
            // The pushed pallets are the SKU's pallets. The comma-separated DATA_ID is sorted
            // before comparing.
            Assert.Equal(pallets, ((string)pushed["DATA_ID"]).Split(',').OrderBy(p => p));
            var udf = Rows("SELECT SO_UDF1, SO_UDF2 FROM shipping_udf WHERE SHIPPING_ORDER_ID = @order", new { order })[0];
            // The order's SO_UDF1 records the pushed location and SO_UDF2 the priority "1".
            Assert.Equal((dock, "1"), ((string)udf["SO_UDF1"], (string)udf["SO_UDF2"]));
        }

        [Fact]
        public async Task K20_IXNOREX_a_transfer_batch_is_created_new_with_its_status_steps_once_per_oms_order()
        {
            NumberRule("INV_TRANSFER_BATCH", "TB");
            // The status codes the batch's steps are named from, through the service that keeps its code cache current.
            foreach (var code in new[] { "10", "20", "60", "150" })
                Assert.True((bool)await Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "TransferStatus", SYS_CODE = code, IS_ACTIVE = "Y" }));
            var oms = Key("OMS");

            // Create answers the new batch id.
            var id = (string)await Post("InvTransferBatchService/Create", new { OMS_TRANSFER_ID = oms });

            // The new batch stands at 10 and keeps its OMS id.
            Assert.Equal(10, Convert.ToInt32(Scalar("SELECT TRANSFER_BATCH_STATUS_SC FROM inv_transfer_batch WHERE TRANSFER_BATCH_ID = @id AND OMS_TRANSFER_ID = @oms", new { id, oms })));
            // The batch gets four status rows, as many as the TransferStatus codes saved above.
            Assert.Equal(4L, Scalar("SELECT COUNT(*) FROM inv_transfer_batch_status WHERE ORDER_ID = @id", new { id }));
            // The status 10 row names admin as executor.
            Assert.Equal("admin", Scalar("SELECT EXECUTE_BY FROM inv_transfer_batch_status WHERE ORDER_ID = @id AND STATUS = 10", new { id }));
            // A second batch for the same OMS id is refused with key 00011.
            Assert.Contains("InvTransferServiceNew_00011", await Refusal("InvTransferBatchService/Create", new { OMS_TRANSFER_ID = oms }));
        }

        [Fact]
        public async Task K20_IXNOREX_a_transfer_batch_saves_its_lines_on_a_transfer_of_the_batch_and_adds_their_qty()
        {
            NumberRule("INV_TRANSFER_BATCH", "TB");
            NumberRule("INV_TRANSFER", "IT");
            await SysCodes(host.Client, "TransferStatus", 10, 20, 60, 150);
            var data = await OutboundData.Create(host);
            await data.Stock(5);
            SkuLotTemplate(data);
            // The owner becomes its own SKU owner.
            Exec("UPDATE owner SET SKU_OWNER_ID = OWNER_ID WHERE OWNER_ID = @o", new { o = data.Owner });
            var to = "M" + data.Loc;
            Exec("INSERT INTO location (LOC, LOC_NAME, IS_ACTIVE, STATUS, VOLUME, Y_COORD) VALUES (@to, @to, 'Y', 'OK', 0, 0)", new { to });
            // Line builds a transfer line moving a quantity from data.Loc to the new location,
            // keeping the same pallet and case "*".
            object Line(string sku, string lot, string lpn, decimal qty) => new { OWNER_ID = data.Owner, SKU_OWNER_ID = data.Owner, SKU_ID = sku, PACK_ID = data.Pack, UOM_ID = "EA", FROM_LOT = lot,
                FROM_LOC = data.Loc, FROM_LPN_ID = lpn, FROM_CASE_ID = "*", TO_LOC = to, TO_LPN_ID = lpn, TO_CASE_ID = "*", TRANSFER_QTY = qty };
            var batch = (string)await Post("InvTransferBatchService/Create", new { OMS_TRANSFER_ID = Key("OMS") });
            // Save scripts Init on a batch id, then saves two lines: 2 of the first SKU and 1 of
            // the second.
            object[] Save(string id) => new object[] { new { method = "Init", args = new { transferBatchId = id } },
                new { method = "SaveInvTransferInfoDetail", args = new { details = new[] { Line(data.Sku, data.Lot, data.Lpn, 2), Line(data.Sku2, data.Lot2, data.Lpn2, 1) } } } };

            await Post("InvTransferBatchService", Save(batch));

            // The lines are stored on a transfer whose EXTERNAL_TRANSFER_ID is the batch id.
            var lines = Rows("SELECT t.OWNER_ID, t.TRANSFER_STATUS_SC, d.SKU_ID, d.FROM_LPN_ID, d.TO_LOC, d.TRANSFER_QTY FROM inv_transfer t JOIN inv_transfer_detail d ON d.TRANSFER_ID = t.TRANSFER_ID WHERE t.EXTERNAL_TRANSFER_ID = @batch ORDER BY d.LINE_ID", new { batch });
            Assert.Equal(new[] { (data.Sku, data.Lpn, 2m), (data.Sku2, data.Lpn2, 1m) }, lines.ConvertAll(l => ((string)l["SKU_ID"], (string)l["FROM_LPN_ID"], (decimal)l["TRANSFER_QTY"])));
            Assert.All(lines, l => Assert.Equal((data.Owner, to), ((string)l["OWNER_ID"], (string)l["TO_LOC"])));
            // The batch total is 2 + 1 = 3.
            Assert.Equal(3m, (decimal)Scalar("SELECT TOTAL_TRANSFER_BATCH_QTY FROM inv_transfer_batch WHERE TRANSFER_BATCH_ID = @batch", new { batch }));
            // Saving onto an unknown batch id is refused.
            Assert.NotNull(await Refusal("InvTransferBatchService", Save("X" + batch)));
        }

        [Fact]
        public async Task K21_AreaUseCartonSetting_routes_are_saved_with_their_area_and_packaging_and_a_route_twice_is_refused()
        {
            var (from, to) = (Key("F"), Key("T"));
            object Route(string dest, string area, string packaging) => new { ORIGINATING_PROVINCE = from, DESTINATION_PROVINCE = dest, AREA = area, DISTRIBUTION_PACKAGING_TYPE = packaging };

            // Two routes from one origin, to different destinations, answered "" for success.
            Assert.Equal("", (string)await Post("AreaUseCartonSettingService/BatchAdd", new[] { Route(to, "East", "Carton"), Route(to + "2", "North", "Pallet") }));

            var routes = Rows("SELECT AREA, DISTRIBUTION_PACKAGING_TYPE, AUCC_ID FROM area_use_carton_setting WHERE ORIGINATING_PROVINCE = @from ORDER BY DESTINATION_PROVINCE", new { from });
            Assert.Equal(("East", "Carton"), ((string)routes[0]["AREA"], (string)routes[0]["DISTRIBUTION_PACKAGING_TYPE"]));
            Assert.Equal(("North", "Pallet"), ((string)routes[1]["AREA"], (string)routes[1]["DISTRIBUTION_PACKAGING_TYPE"]));
            // Get by the stored AUCC_ID returns the second route's area.
            Assert.Equal("North", (string)(await Post("AreaUseCartonSettingService/Get", new { id = (string)routes[1]["AUCC_ID"] }))["AREA"]);
            // Creating the first route again is refused with a message naming its destination.
            Assert.Contains(to, await Refusal("AreaUseCartonSettingService/Create", Route(to, "West", "Box")));
        }

        [Fact]
        public async Task K21_AreaUseCartonSetting_a_batch_import_of_a_saved_route_updates_that_route()
        {
            var (from, to) = (Key("F"), Key("T"));
            object Route(string area, string packaging) => new { ORIGINATING_PROVINCE = from, DESTINATION_PROVINCE = to, AREA = area, DISTRIBUTION_PACKAGING_TYPE = packaging };
            // The route is stored once with East and Carton.
            Assert.Equal("", (string)await Post("AreaUseCartonSettingService/BatchAdd", new[] { Route("East", "Carton") }));

            // The same origin and destination are sent again with a new area and packaging.
            Assert.Equal("", (string)await Post("AreaUseCartonSettingService/BatchAdd", new[] { Route("North", "Pallet") }));

            var routes = Rows("SELECT AREA, DISTRIBUTION_PACKAGING_TYPE FROM area_use_carton_setting WHERE ORIGINATING_PROVINCE = @from AND DESTINATION_PROVINCE = @to", new { from, to });
            // There is still one row, now with the new values.
            Assert.Equal(new[] { ("North", "Pallet") }, routes.ConvertAll(r => ((string)r["AREA"], (string)r["DISTRIBUTION_PACKAGING_TYPE"])));
        }

        [Fact]
        public async Task K21_AD_an_orders_udf_edit_stores_its_header_and_each_lines_udfs_and_an_unknown_order_is_refused()
        {
            var external = Key("EXT");
            var order = ShippingOrder(2, external);
            // Bare udf rows for the header and both lines.
            Exec("INSERT INTO shipping_udf (SHIPPING_ORDER_ID) VALUES (@order); INSERT INTO shipping_detail_udf (SHIPPING_ORDER_ID, LINE_ID) VALUES (@order, 1), (@order, 2)", new { order });

            // The order and its lines are named by external ids, not by the stored ids.
            await Post("ADService/UpdateShippingOrderUdfFields", new { EXTERNAL_ORDER_ID = external, SO_UDF1 = "H1", SO_UDF12 = "H12",
                Details = new[] { new { EXTERNAL_LINE_ID = 1m, SOD_UDF1 = "A1" }, new { EXTERNAL_LINE_ID = 2m, SOD_UDF1 = "B1" } } });

            Assert.Equal(("H1", "H12"), ((string)Scalar("SELECT SO_UDF1 FROM shipping_udf WHERE SHIPPING_ORDER_ID = @order", new { order }), (string)Scalar("SELECT SO_UDF12 FROM shipping_udf WHERE SHIPPING_ORDER_ID = @order", new { order })));
            Assert.Equal(new[] { "A1", "B1" }, Rows("SELECT SOD_UDF1 FROM shipping_detail_udf WHERE SHIPPING_ORDER_ID = @order ORDER BY LINE_ID", new { order }).ConvertAll(r => (string)r["SOD_UDF1"]));
            // An unknown order is refused with a message naming it.
            Assert.Contains("X" + external, await Refusal("ADService/UpdateShippingOrderUdfFields", new { EXTERNAL_ORDER_ID = "X" + external, SO_UDF1 = "H1" }));
        }

        [Fact]
        public async Task K21_EBook_an_electronic_book_entry_of_a_known_owner_is_saved_and_an_unknown_owner_is_refused()
        {
            var goods = NewGoods();
            // IntKey gives a numeric id; the refused entry uses id + 1.
            var id = IntKey();

            var saved = await Post("EBookService/SaveElectronicBook", new { eBookEditDto = new { EBOOK_ID = id, OWNER_ID = goods.Owner, SKU_ID = goods.Sku, EBOOK_SEQNO = "7" } });
            var refused = await Post("EBookService/SaveElectronicBook", new { eBookEditDto = new { EBOOK_ID = id + 1, OWNER_ID = "X" + goods.Owner, SKU_ID = goods.Sku } });

            // Both answers come back in the body: "Y" for the known owner, and "N" with key 123
            // for the unknown one.
            Assert.Equal("Y", (string)saved["IS_OK"]);
            Assert.Equal(goods.Sku, Scalar("SELECT SKU_ID FROM electronic_book WHERE EBOOK_ID = @id AND OWNER_ID = @owner AND EBOOK_SEQNO = '7'", new { id, owner = goods.Owner }));
            Assert.Equal("N", (string)refused["IS_OK"]);
            Assert.Contains("CustomsDeclaration_000123", (string)refused["ERROR_MSG"]);
        }

        [Fact]
        public async Task K21_LocLotPackageNumber_a_location_and_lot_counted_without_a_date_is_stored_once_for_today_and_then_edited_not_added_again()
        {
            var (loc, lot) = (Key("L"), Key("LOT"));
            // Count sends a location and lot with no count date.
            object Count(string number) => new { orderrInfo = new { LOC = loc, LOT = lot, PACKAGE_NUMBER = number } };

            await Post("LocLotPackageNumberAppService/Create", Count("3"));
            // A second create for the same pair is refused as existing.
            Assert.Contains("已存在", await Refusal("LocLotPackageNumberAppService/Create", Count("4")));
            // Edit changes the stored row instead of adding one.
            await Post("LocLotPackageNumberAppService/Edit", Count("5"));

            var rows = Rows("SELECT INVCOUNT_DATE FROM tt_dorletix_loc_lot_package_number WHERE LOC = @loc AND LOT = @lot", new { loc, lot });
            // One row whose INVCOUNT_DATE is today's date as "yyyy-MM-dd" text.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), (string)Assert.Single(rows)["INVCOUNT_DATE"]);
        }

        [Fact]
        public async Task K21_DRADERA_a_production_receipt_naming_an_unknown_customer_by_a_long_id_is_answered_refused_and_not_stored()
        {
            var goods = NewGoods();
            var external = Key("E");
            var customer = Key("C") + "-NORTH-CHINA-REGIONAL-DISTRIBUTION-CENTER-OF-THE-HOUSEHOLD-APPLIANCES-DIVISION";

            var result = (JArray)await Post("DRADERAService/SaveProductionReceipt", new { ReceiptDtos = new[] { new { SKU_ID = goods.Sku, CUSTOMER_ID = customer, EXTERNAL_RECEIPT_ID = external, EXPECTED_QTY = 2m } } });

            var row = Assert.Single(result);
            Assert.Equal("N", (string)row["IS_OK"]);
            // ERROR_MSG is the message cut to its first 100 characters. Substring(0, 100) throws
            // on shorter text, so the expectation needs the full message, with this suffix, to run
            // past 100 characters.
            Assert.Equal(("客户[" + customer + "]在系统中不存在或未启用").Substring(0, 100), (string)row["ERROR_MSG"]);
            // Nothing is stored under the external id.
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM receipt WHERE EXTERNAL_RECEIPT_ID = @external", new { external })));
        }

        [Fact]
        public async Task K9_AlreLia_scanned_serials_take_the_produce_date_of_the_last_receiving_of_their_external_lot_that_had_one()
        {
            var goods = NewGoodsOfTwo();
            var lot = Key("EL");
            // Received creates, arrives and receives on pallets one receipt of 2 of the first SKU,
            // with the run's external lot and the given produce date.
            async Task Received(DateTime? produced)
            {
                var created = Assert.Single((JArray)await Post("ReceiptAppService/CreateReceiptAsPossible", new { editDTOs = new[] { new { OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual",
                    ReceiptDetailList = new[] { new { SKU_ID = goods.Sku, EXPECTED_QTY = 2m, UOM_ID = "EA", EXTERNAL_LOT = lot, PRODUCE_DATE = produced } } } } }));
                await Post("ArrivalService/BatchExecute", new { datas = new[] { new { RECEIPT_ID = (string)created["DATA_ID"] } } });
                await ReceiveOnPallets(host.Client, goods, (string)created["DATA_ID"]);
            }
            await Received(new DateTime(2026, 3, 1));
            // A 1.1-second wait keeps the two receivings at different whole seconds.
            await Task.Delay(1100);
            await Received(null);
            // A third receipt of 4, arrived but not received. Its line's RD_UDF10 is set to the
            // lot, and the SKU becomes serial-tracked.
            var receipt = await Arrived(host.Client, goods, (goods.Sku, 4m));
            Exec("UPDATE receipt_detail_udf SET RD_UDF10 = @lot WHERE RECEIPT_ID = @receipt; UPDATE sku_rule SET IS_SERIAL = 'Y' WHERE OWNER_ID = @o AND SKU_ID = @s", new { lot, receipt, o = goods.Owner, s = goods.Sku });

            await Post("AlreLiaService/QSCreateReceiptSerialDetails", new { receiptId = receipt, specs = lot, externalLot = lot, details = new[] { new { SERIAL_NO = lot + "1" } } });

            // The serial takes the first receiving's produce date, since the later receiving had
            // none.
            Assert.Equal(new DateTime(2026, 3, 1), Scalar("SELECT PRODUCE_DATE FROM receipt_serial_detail WHERE RECEIPT_ID = @receipt AND SERIAL_NO = @serial", new { receipt, serial = lot + "1" }));
        }

        [Fact]
        public async Task K17_ElroRen_one_receiving_batch_of_two_receipts_sharing_a_sku_receives_each_scan_on_its_own_receipt()
        {
            var goods = NewGoodsOfTwo(palletized: false);
            // The first receipt has a line of the second SKU before its 3 of the first SKU. The
            // second receipt has 2 of the first SKU.
            var first = await Arrived(host.Client, goods, (goods.Sku2, 1m), (goods.Sku, 3m));
            var second = await Arrived(host.Client, goods, (goods.Sku, 2m));
            object Scan(string receipt, decimal qty) => new { RECEIPT_ID = receipt, SKU_ID = goods.Sku, LOC = goods.Dock, SERIAL_NO = Key("SN"), LPN_ID = Key("LP"), RECEIVED_QTY = qty };

            // One batch of two scans, each naming its own receipt.
            await Post("ElroRenService", new object[] { new { method = "SetReceivingDatas", args = new { datas = new[] { Scan(first, 3m), Scan(second, 2m) } } }, new { method = "ExecuteReceiving" } });

            var lines = Rows("SELECT RECEIPT_ID, RECEIVED_QTY FROM receipt_detail WHERE SKU_ID = @sku AND RECEIPT_ID IN (@first, @second)", new { sku = goods.Sku, first, second });
            // Each receipt's first-SKU line gets its own scan, 3 and 2.
            Assert.Equal(new[] { (first, 3m), (second, 2m) }.OrderBy(l => l.Item1), lines.ConvertAll(l => ((string)l["RECEIPT_ID"], (decimal)l["RECEIVED_QTY"])).OrderBy(l => l.Item1));
        }

        [Fact]
        public async Task K4_Garbetro_a_pallets_distribution_counts_the_order_quantity_of_each_of_a_customers_two_equal_orders()
        {
            // Two orders of one customer, each of 3 of the SKU allocated from its pallet.
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var customer = "CU" + data.Run;
            Exec("INSERT INTO customer (CUSTOMER_ID, CUSTOMER_NAME, PALLET_VOLUME_LIMIT, PALLET_WEIGHT_LIMIT) VALUES (@customer, @customer, 0, 0)", new { customer });
            // Two identical orders of 3 and 2 for the same customer, each allocated.
            foreach (var i in new[] { 0, 1 })
                await data.AllocatedOrder(3, 2, customer);

            var row = Assert.Single((JArray)await Post("GarbetroService/SearchShippingDistributeDatas", new { lpnIds = new[] { data.Lpn } }));
            // The pallet gives one row for the customer: 3 + 3 = 6 ordered and 6 distributed, both
            // orders counted.
            Assert.Equal((customer, 6m, 6m), ((string)row["CUSTOMER_ID"], (decimal)row["ORDER_QTY"], (decimal)row["DISTRIBUTE_QTY"]));
        }

        [Fact]
        public async Task K4_Garbetro_the_multi_sku_listing_of_a_wave_of_a_one_sku_and_a_two_sku_order_gives_the_two_sku_order_only()
        {
            var data = await OutboundData.Create(host);
            var template = await data.WaveTemplate();
            await data.TemplateRun(template);
            await data.CreateOrder(2);
            var multi = await data.CreateOrder(4, 3);
            // The wave holds both the one-line order and the two-line order.
            var waveId = (string)Assert.Single((JArray)await Post("WaveTemplateAppService/CreateWaves", new { ids = new[] { template } }))["NEW_ID"];

            var listed = (JArray)await Post("GarbetroService/GetAllMultiSkuOrders", new { queryModel = new { Items = new[] { new { Field = "WAVE_ID", Method = "Equal", Value = waveId } } } });
            // Only the two-line order is listed.
            Assert.Equal(multi, (string)Assert.Single(listed)["SHIPPING_ORDER_ID"]);
        }

        [Fact]
        public async Task K2_Lorrovex_two_stockup_picks_of_one_line_at_once_leave_its_stockup_line_picked_as_much_as_its_pick_lines()
        {
            var data = await OutboundData.Create(host);
            await data.StockupFlow();
            await data.Stock(10);
            var order = await data.CreateOrder(4, 3);
            Assert.DoesNotContain((JArray)await data.Post("OutboundInfoService/AutoStockup", new { shippingorderids = order }), r => (string)r["IS_OK"] == "N");
            // The stock-up lines are assigned to admin, every result "Y".
            Assert.All((JArray)await Post("LorrovexService/SaveTaskAssignment", new { taskAssignmentDto = new { ASSIGN_BY = "admin", ASSIGN_DATE = DateTime.Now, StockupDetailList = new[] { new { SHIPPING_ORDER_ID = order } } } }),
                r => Assert.Equal("Y", (string)r["IS_OK"]));
            var pick = new { orderId = order, loc = data.Loc, lpnId = data.Lpn, caseId = "*", skuId = data.Sku, pickQty = 2m };

            // TryPost is used because either concurrent pick may be refused. The outcome is read
            // only from the tables.
            await Task.WhenAll(TryPost(host.Client, "LorrovexService/StockupPick", pick), TryPost(host.Client, "LorrovexService/StockupPick", pick));

            var picked = Convert.ToDecimal(Scalar("SELECT SUM(PICKED_QTY) FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @order AND ORDER_LINE_ID = 1", new { order }));
            // At least one pick went through, and the stock-up line records exactly the sum of its
            // pick lines, whether that is 2 or 4.
            Assert.True(picked > 0);
            Assert.Equal(picked, Convert.ToDecimal(Scalar("SELECT PICKED_QTY FROM shipping_stockup_detail WHERE SHIPPING_ORDER_ID = @order AND ORDER_LINE_ID = 1", new { order })));
        }

        [Fact]
        public async Task K2_Lorrovex_cancelling_three_picked_serials_of_a_pick_of_two_is_refused_by_its_pick_check_and_keeps_them()
        {
            var data = await OutboundData.Create(host);
            await data.StockupFlow();
            await data.Stock(10);
            await data.InterceptData();
            Exec("UPDATE sku_rule SET IS_SERIAL = 'Y' WHERE OWNER_ID = @owner AND SKU_ID = @sku", new { owner = data.Owner, sku = data.Sku });
            // Three serials of the SKU in stock on its LPN.
            var serials = new[] { "1", "2", "3" }.Select(n => "N" + n + data.Run).ToArray();
            foreach (var serial in serials)
                Exec("INSERT INTO inv_serial (SERIAL_GUID, SERIAL_NO, OWNER_ID, SKU_ID, LOT, KEY_LOT, LOC, LPN_ID, CASE_ID, PACK_QTY, SERIAL_STATUS, DATA_STATUS, RECEIPT_LINE_ID)"
                     + " VALUES (@serial, @serial, @owner, @sku, @lot, CONCAT('K', @lot), @loc, @lpn, '*', 1, 10, 0, 0)", new { serial, owner = data.Owner, sku = data.Sku, lot = data.Lot, loc = data.Loc, lpn = data.Lpn });
            var order = await data.CreateOrder(4, 3);
            Assert.DoesNotContain((JArray)await data.Post("OutboundInfoService/AutoStockup", new { shippingorderids = order }), r => (string)r["IS_OK"] == "N");
            await Post("LorrovexService/SaveTaskAssignment", new { taskAssignmentDto = new { ASSIGN_BY = "admin", ASSIGN_DATE = DateTime.Now, StockupDetailList = new[] { new { SHIPPING_ORDER_ID = order } } } });
            // Two picks of line 1: one of 2 with the first two serials, one of 1 with the third.
            foreach (var (qty, picked) in new[] { (2m, serials[..2]), (1m, serials[2..]) })
                await Post("LorrovexService/StockupPick", new { orderId = order, loc = data.Loc, lpnId = data.Lpn, caseId = "*", skuId = data.Sku, pickQty = qty, serials = picked });
            // The outbound cancel location (SYS-10014) that cancelled serials go to, set for this case only.
            var cancelLoc = "C" + data.Loc;
            // Cancelled serials are sent to this new location through the setting.
            Exec("INSERT INTO location (LOC, LOC_NAME, IS_ACTIVE, STATUS, VOLUME, Y_COORD) VALUES (@cancelLoc, @cancelLoc, 'Y', 'OK', 0, 0);"
                 + " INSERT INTO sys_setting (SYS_SETTING_ID, IS_AUTHORIZE_ROLE, VALUE) VALUES ('SYS-10014', 'N', @cancelLoc)", new { cancelLoc });
            // The setting is removed in finally, so it does not outlast the fact, even when the
            // refusal assertion fails.
            try
            {
                // Cancelling all three serials at once is refused, with that code in the message.
                Assert.Contains("S01-2020921-repeat", await Refusal("LorrovexService/CancelPick", new { SerialCancelPicks = serials.Select(s => new { SERIAL_GUID = s, SERIAL_NO = s }) }));
            }
            finally
            {
                Exec("DELETE FROM sys_setting WHERE SYS_SETTING_ID = 'SYS-10014'");
            }

            var kept = Rows("SELECT SERIAL_STATUS, SHIPPING_ORDER_ID FROM inv_serial WHERE SERIAL_NO IN (@a, @b, @c)", new { a = serials[0], b = serials[1], c = serials[2] });
            Assert.Equal(3, kept.Count);
            // All three serials stay picked (30) for the order.
            Assert.All(kept, s => Assert.Equal((30, order), (Convert.ToInt32(s["SERIAL_STATUS"]), (string)s["SHIPPING_ORDER_ID"])));
            Assert.Equal(3m, Convert.ToDecimal(Scalar("SELECT SUM(PICKED_QTY) FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @order AND ORDER_LINE_ID = 1", new { order })));
        }

        [Fact]
        public async Task K2_Lorrovex_refreshing_a_work_order_whose_line_is_partly_reviewed_stores_the_line_and_order_as_part_reviewed()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var order = await data.AllocatedOrder(5m);
            // The allocated 5 are pick-confirmed before the work order is made.
            await Post("ShippingPickService/ConfirmPick", new { pickIds = data.Picks(order) });
            await SysCodes(host.Client, "TallyWorkStatus", 10, 20, 30, 40, 50, 60);
            NumberRule("WORK_ORDER_ID", "TW");
            var carton = Key("CT");
            // A carton type with a tare of 1.5, used as the case type.
            Exec("INSERT INTO carton (CARTON_ID, IS_ACTIVE, LENGTH, WIDTH, HEIGHT, VOLUME, GROSS_WGT, NET_WGT, TARE_WGT) VALUES (@carton, 'Y', 10, 20, 30, 0, 0, 0, 1.5)", new { carton });
            await Post("LorrovexService/CreateTallyWorkOrder", new { shippingOrderId = order });
            var workOrder = (string)Scalar("SELECT WORK_ORDER_ID FROM tally_work_order WHERE SHIPPING_ORDER_ID = @order", new { order });
            var box = workOrder + "-1";
            await Post("TallyWorkPackingPlanService/BatchCreate", new
            {
                editDtos = new[] { new { WORK_ORDER_ID = workOrder, SHIPPING_ORDER_ID = order, CASE_ID = box, CASE_TYPE = carton, CREATE_MODE = "SPU", IS_CHILD_CASE_ID = "N", SEQ_NO = 1 } },
                datas = new[] { new { WORK_ORDER_ID = workOrder, ORDER_LINE_ID = 1, SKU_ID = data.Sku, PACKING_QTY = 5m } },
                isAllMak = true
            });
            // The plan line is stored with no tally quantity (null), which the tally scan does not take for 0.
            Exec("UPDATE tally_packing_plan_detail SET TALLY_QTY = 0 WHERE WORK_ORDER_ID = @workOrder", new { workOrder });
            // The case is tallied in full by five serials and three of them are reviewed.
            var serials = Enumerable.Range(1, 5).Select(n => "N" + n + data.Run).ToList();
            // Five serials tally the case in full.
            await Post("LorrovexService/TallyConfirmNew", new { ScanningInfos = serials.Select(sn => new { CASE_ID = box, SKU_ID = data.Sku, SN = sn, SN_TYPE = "SERIAL_NO", SCANNING_QTY = 1m }), CaseId = box, OrderId = workOrder });
            // Three of the five are reviewed by serial.
            await Post("LorrovexService/PackingPlanReviewBySn", new { caseId = box, sn = "", reviewQty = 0m, serialNos = serials.Take(3), reveiewType = "SERIAL_NO" });

            await Post("LorrovexService/RefreshOrderStatus", new { tallyWorkId = workOrder });

            // With 3 of 5 reviewed, both the line and the order read 35.
            Assert.Equal(35, Convert.ToInt32(Scalar("SELECT WORK_STATUS FROM tally_work_order_detail WHERE WORK_ORDER_ID = @workOrder", new { workOrder })));
            Assert.Equal(35, Convert.ToInt32(Scalar("SELECT WORK_STATUS FROM tally_work_order WHERE WORK_ORDER_ID = @workOrder", new { workOrder })));
        }

        [Fact]
        public async Task K2_Lorrovex_completing_the_loading_of_a_loaded_and_a_part_loaded_load_completes_the_part_loaded_one()
        {
            var data = await OutboundData.Create(host);
            await data.LoadFlow();
            await data.Stock(10);
            var loads = new List<string>();
            foreach (var qty in new[] { 1m, 2m })
            {
                // Orders of 1 and 1, then 2 and 2, each picked.
                var (_, picks) = await data.PickedOrder(qty, qty);
                // Each order goes on its own load of mode "20", loaded completely.
                var load = (string)await data.Post("LoadOrderService/AddLoadOrder", new { LOAD_MODE = "20" });
                await data.Post("LoadOrderService/AddLoadOrderDetails", new { odDto = picks.Select(p => new { LOAD_ID = load, PICK_ID = p }).ToArray(), isCompleteLoad = true });
                loads.Add(load);
            }
            // The first load is completed beforehand at status 30.
            await data.Post("LoadOrderService/LoadCompleteById", new { loadIds = new[] { loads[0] }, loadStatus = "30" });

            // The job over both loads, one of them already completed, answers "".
            Assert.Equal("", (string)await Post("LorrovexService/LoadOrderCompleted", new { loadIds = loads, loadStatus = "30" }));

            // Both loads are at 30.
            Assert.Equal(new[] { "30", "30" }, loads.Select(load => (string)Scalar("SELECT LOAD_STATUS FROM load_order WHERE LOAD_ID = @load", new { load })));
            // The second load's status 30 row has an execute end date.
            Assert.NotNull(Scalar("SELECT EXECUTE_E_DATE FROM load_status WHERE ORDER_ID = @load AND STATUS = 30", new { load = loads[1] }));
        }

        [Fact]
        public async Task K2_Lorrovex_a_scanned_lpn_of_a_line_to_inspect_is_not_exempt_and_one_of_an_exempt_line_is()
        {
            var receipt = ReceiptWithUdfs(("SA", 2m), ("SB", 3m));
            var (inspected, exempt) = (Key("LP"), Key("LP"));
            Exec("UPDATE receipt_detail SET LPN_ID = IF(LINE_ID = 1, @inspected, @exempt) WHERE RECEIPT_ID = @receipt; UPDATE receipt_detail_udf SET RD_UDF12 = '免检' WHERE RECEIPT_ID = @receipt AND LINE_ID = 2",
                new { receipt, inspected, exempt });

            var scanned = await Post("LorrovexService/SeachScanLpnCaseTotalQty", new { receiptId = receipt, lpnId = inspected, caseId = "" });
            var scannedExempt = await Post("LorrovexService/SeachScanLpnCaseTotalQty", new { receiptId = receipt, lpnId = exempt, caseId = "" });

            // The inspected line's pallet reads NOT_EXEMPT true, and the exempt line's false.
            Assert.True((bool)scanned["NOT_EXEMPT"]);
            Assert.False((bool)scannedExempt["NOT_EXEMPT"]);
        }

        [Fact]
        public async Task K2_Lorrovex_saving_a_new_tally_work_order_logs_its_creation_under_its_new_id()
        {
            var order = Key("SO");
            NumberRule("WORK_ORDER_ID", "TW");

            // Saving an order that has no work order yet answers "Y".
            Assert.Equal("Y", (string)(await Post("LorrovexService/SaveTallyOrder", new { dto = new { SHIPPING_ORDER_ID = order, CUSTOMER_NAME = "New tally" }, IsOnlySaveUdf = false }))["IS_OK"]);

            var workOrder = (string)Scalar("SELECT WORK_ORDER_ID FROM tally_work_order WHERE SHIPPING_ORDER_ID = @order", new { order });
            // Exactly one log row under the new work order id, with status "Success" and the
            // creation text.
            var logged = Assert.Single(Rows("SELECT OPERATION_STATUS, OPERATION_PAR FROM inventory_operation WHERE INVENTORY_ID = @workOrder", new { workOrder }));
            Assert.Equal(("Success", "理货加工单执行新建"), ((string)logged["OPERATION_STATUS"], (string)logged["OPERATION_PAR"]));
        }

        /// <summary>
        /// A MIBENEX order of 4 of the SKU (lot attributes B1, unit size 1) converted by MIBENEXService.AutoAllocate onto the
        /// stock's location: its line 1 is deleted and line 2 takes the 4 there. The line's lot attributes are set in SQL, as
        /// the order's creation and the conversion keep none of them.
        /// </summary>
        private async Task<(OutboundData data, string order)> MibenexConvertedOrder()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            // The stock's lot gets the same lot attributes that the order lines are given below.
            Exec("UPDATE lot_attribute SET LOT_ATTR02 = 'B1', LOT_ATTR03 = '1.00', LOT_ATTR04 = '1.00', LOT_ATTR28 = 0, LOT_ATTR29 = 0, LOT_ATTR30 = 0 WHERE LOT = @lot", new { lot = data.Lot });
            var order = await data.CreateOrder(4m);
            const string lot = "UPDATE shipping_detail_lot SET LOT_ATTR02 = 'B1', LOT_ATTR03 = '1.00', LOT_ATTR04 = '1.00' WHERE SHIPPING_ORDER_ID = @order";
            // The order lines' lot rows get the attributes before the conversion runs.
            Exec(lot, new { order });
            await Post("MIBENEXService/AutoAllocate", new { shippingOrderId = order });
            Exec(lot, new { order });
            Assert.Equal(2m, (decimal)Scalar("SELECT LINE_ID FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @order", new { order }));
            return (data, order);
        }

        [Fact]
        public async Task K17_MIBENEX_one_key_allocate_and_pick_of_the_line_its_conversion_deleted_is_refused_as_a_missing_line()
        {
            var (data, order) = await MibenexConvertedOrder();

            Assert.Equal("明细不存在或已删除", await Refusal("MIBENEXService/OneKeyAllocatePick",
                new { allocatePickDTO = new { ShippingOrderId = order, LineId = 1m, SkuId = data.Sku, Loc = data.Loc, LpnId = data.Lpn, PickQty = 2m } }));
        }

        [Fact]
        public async Task K17_MIBENEX_one_key_allocate_and_pick_answers_the_pick_it_stored()
        {
            var (data, order) = await MibenexConvertedOrder();

            var answer = (JArray)await Post("MIBENEXService/OneKeyAllocatePick",
                new { allocatePickDTO = new { ShippingOrderId = order, LineId = 2m, SkuId = data.Sku, Loc = data.Loc, LpnId = data.Lpn, PickQty = 2m } });

            var pick = Assert.Single(Rows("SELECT PICK_ID, LPN_ID, PICKED_QTY FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @order", new { order }));
            Assert.Equal((data.Lpn, 2m), ((string)pick["LPN_ID"], (decimal)pick["PICKED_QTY"]));
            // The answer lists the one stored pick id. A null answer makes the null-conditional
            // Select yield null, and the comparison fails.
            Assert.Equal(new[] { (string)pick["PICK_ID"] }, answer?.Select(p => (string)p));
        }

        [Fact]
        public async Task K19_PELRIREL_page_2_of_the_pick_info_list_shows_the_groups_after_page_1()
        {
            // Two orders of two lines, each line one pick of its own: four groups of one row.
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var first = await data.AllocatedOrder(1m, 1m);
            var second = await data.AllocatedOrder(2m, 2m);
            // Page filters by the owner and sorts by pick id ascending, two rows a page.
            object Page(int page) => new { searchParam = new { QueryModel = new { Items = new[] { new { Field = "OWNER_ID", Method = "Equal", Value = data.Owner } } },
                PageInfo = new { CurrentPage = page, PageSize = 2, SortField = "PICK_ID", SortDirection = "ASC" } } };

            // Pages 1 and 2 are fetched and joined in order.
            var pages = new List<JArray> { (JArray)await Post("PELRIRELService/SearchPickInfo", Page(1)), (JArray)await Post("PELRIRELService/SearchPickInfo", Page(2)) };

            // Four groups in pick order: the first order's two lines of 1, then the second order's
            // two lines of 2.
            Assert.Equal(new[] { (first, data.Sku, 1m), (first, data.Sku2, 1m), (second, data.Sku, 2m), (second, data.Sku2, 2m) },
                pages.SelectMany(p => p).Select(g => ((string)g["SHIPPING_ORDER_ID"], (string)g["SKU_ID"], (decimal)g["ALLOCATED_QTY"])));
        }

        [Fact]
        public async Task K11_MIVETRO_a_wave_total_pick_confirms_only_the_case_task_lines_its_quantity_covers_whole()
        {
            // A wave of one order (4 of the SKU, 3 of the second), its picks in one case task (WavePickTaskMode.Case).
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            // The owner's SKUs have volume 0.
            Exec("UPDATE sku SET VOLUME = 0 WHERE OWNER_ID = @o", new { o = data.Owner });
            var template = await data.WaveTemplate();
            var order = await data.CreateOrder(4, 3);
            await Post("OutboundInfoService/RunWave", new { waveTemplateId = template, shippingOrderIds = new[] { order } });
            var wave = (string)Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @order", new { order });
            // The template id doubles as the task rule id, the zone and the area. The rule makes
            // owner-wide tasks of type "50".
            Exec("INSERT INTO generate_task_rule (GENERATE_TASK_RULE_ID, BILL_TYPE, EXCUTE_MODE) VALUES (@t, 'ShippingOrder', 'Allocated');"
                 + "INSERT INTO generate_task_rule_detail (GENERATE_TASK_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE, TASK_DIMENSION, TASK_STATUS, PICK_TASK_TYPE) VALUES (@t, 1, 1, 'Y', 'OWNER_ID', '10', '50');"
                 + "UPDATE wave_template SET GENERATE_TASK_RULE_ID = @t WHERE WAVE_TEMPLATE_ID = @t;"
                 + "UPDATE location SET ZONE_ID = @t WHERE LOC = @l; INSERT INTO area_detail (AREA_ID, LINE_ID, ZONE_ID) VALUES (@t, 1, @t)", new { t = template, l = data.Loc });
            NumberRule("WAVE_PICK_TASK", "WT");
            await Post("WaveAppService/CreateWavePickTask", new { waveId = wave });
            // The GUIDs of every task line of the wave.
            var guids = Rows("SELECT d.GUID FROM wave_pick_task_detail d JOIN wave_pick_task t ON t.TASK_ID = d.TASK_ID WHERE t.WAVE_ID = @wave", new { wave }).Select(r => (string)r["GUID"]).ToArray();
            // Pick sets the wave, its task lines, the SKU and a quantity, then runs the wave pick.
            object Pick(decimal qty) => new object[] { new { method = "SetMivetroServiceOptions", args = new { mivetroServiceOptions = new { WAVE_ID = wave, WAVE_PICK_DETAIL_GUIDS = guids, SKU_ID = data.Sku, PICKED_QTY = qty } } }, new { method = "WaveTogetherPick" } };

            // 2 covers neither line whole and there is no piece task: refused, nothing picked.
            Assert.Contains("没有零拣任务", await Refusal("MIVETROService", Pick(2)));
            // 3 covers the line of 3 whole.
            await Post("MIVETROService", Pick(3));

            // The line of 3 (the second SKU) reads 30, and the line of 4 (the first SKU) stays 10.
            Assert.Equal(new[] { (data.Sku, 10m), (data.Sku2, 30m) }, Rows("SELECT d.SKU_ID, d.PICK_STATUS FROM wave_pick_task_detail d JOIN wave_pick_task t ON t.TASK_ID = d.TASK_ID WHERE t.WAVE_ID = @wave ORDER BY d.SKU_ID", new { wave })
                .Select(r => ((string)r["SKU_ID"], StockData.Dec(r["PICK_STATUS"]))));
        }

        [Fact]
        public async Task K11_MIVETRO_batch_receiving_two_cases_of_a_pallet_receives_both_lines()
        {
            var goods = NewGoodsOfTwo(palletized: false);
            var pallet = "PL" + goods.Sku;
            // Both lines are on one pallet, each with a case of its own.
            var receiptId = (string)Assert.Single((JArray)await Post("ReceiptAppService/CreateReceiptAsPossible", new
            {
                editDTOs = new[] { new { OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual", ReceiptDetailList = new object[]
                    { new { SKU_ID = goods.Sku, EXPECTED_QTY = 4m, UOM_ID = "EA", CASE_ID = "C" + goods.Sku, LPN_ID = pallet }, new { SKU_ID = goods.Sku2, EXPECTED_QTY = 3m, UOM_ID = "EA", CASE_ID = "C" + goods.Sku2, LPN_ID = pallet } } } }
            }))["DATA_ID"];
            await Post("ArrivalService/BatchExecute", new { datas = new[] { new { RECEIPT_ID = receiptId } } });

            // Both cases in one comma-separated list.
            await Post("MIVETROService/BatchReceivingBycase", new { case_id = "C" + goods.Sku + ",C" + goods.Sku2, lpn_id = pallet, loc = goods.Dock });

            // Both lines are fully received, 4 and 3.
            Assert.Equal(new[] { 4m, 3m }, Rows("SELECT RECEIVED_QTY FROM receipt_detail WHERE RECEIPT_ID = @receiptId ORDER BY LINE_ID", new { receiptId }).Select(l => StockData.Dec(l["RECEIVED_QTY"])));
        }

        /// <summary>
        /// A tally work order made by CreateTallyWorkOrder from a new shipping order (ShippingOrderService.CreateOrder) of one
        /// line per quantity (up to three), each of a SKU of its own: the owner's two and a third made like the first.
        /// </summary>
        private async Task<string> NewTallyWorkOrder(params decimal[] qtys)
        {
            var data = await OutboundData.Create(host);
            var (order, skus) = ("SO" + data.Run, new[] { data.Sku, data.Sku2, "U" + data.Run });
            // The third SKU copies the first SKU's sku and sku_rule rows.
            Exec("INSERT INTO sku (OWNER_ID, SKU_ID, PACK_ID, IS_ACTIVE, WH_ID, SKU_NAME) SELECT OWNER_ID, @third, PACK_ID, IS_ACTIVE, WH_ID, @third FROM sku WHERE SKU_ID = @sku;"
                 + " INSERT INTO sku_rule (OWNER_ID, SKU_ID, ALLOCATE_RULE_ID) SELECT OWNER_ID, @third, ALLOCATE_RULE_ID FROM sku_rule WHERE SKU_ID = @sku", new { third = skus[2], sku = data.Sku });
            // Each quantity is paired with the SKU at its index.
            Assert.Equal(order, (string)await Post("ShippingOrderService/CreateOrder", new { SHIPPING_ORDER_ID = order, OWNER_ID = data.Owner, ORDER_TYPE_SC = OutboundData.OrderType,
                ShippingOrderDetailList = qtys.Select((qty, i) => new { SKU_ID = skus[i], ORDER_QTY = qty }) }));
            NumberRule("WORK_ORDER_ID", "TW");
            await Post("LorrovexService/CreateTallyWorkOrder", new { shippingOrderId = order });
            return (string)Scalar("SELECT WORK_ORDER_ID FROM tally_work_order WHERE SHIPPING_ORDER_ID = @order", new { order });
        }

        [Fact]
        public async Task K2_Lorrovex_a_tally_work_order_without_a_closed_step_record_is_closed_and_a_cancel_reopens_it()
        {
            var workOrder = await NewTallyWorkOrder(4m, 6m);

            // Closing answers "Y" and sets the order to 150.
            Assert.Equal("Y", (string)(await Post("LorrovexService/CloseTallyWorkOrder", new { tallyWorkId = workOrder }))["IS_OK"]);
            Assert.Equal(150, Convert.ToInt32(Scalar("SELECT WORK_STATUS FROM tally_work_order WHERE WORK_ORDER_ID = @workOrder", new { workOrder })));
            // Cancelling the close returns the order to 10.
            Assert.Equal("Y", (string)(await Post("LorrovexService/CancelCloseTallyWorkOrder", new { tallyWorkId = workOrder }))["IS_OK"]);
            Assert.Equal(10, Convert.ToInt32(Scalar("SELECT WORK_STATUS FROM tally_work_order WHERE WORK_ORDER_ID = @workOrder", new { workOrder })));
        }

        [Fact]
        public async Task K2_Lorrovex_deleting_a_packing_plan_renumbers_its_own_work_orders_cases_and_leaves_another_orders_cases_of_the_type()
        {
            var carton = Key("CT");
            Exec("INSERT INTO carton (CARTON_ID, IS_ACTIVE, LENGTH, WIDTH, HEIGHT, VOLUME, GROSS_WGT, NET_WGT, TARE_WGT) VALUES (@carton, 'Y', 10, 20, 30, 0, 0, 0, 1.5)", new { carton });
            var (first, second) = (await NewTallyWorkOrder(4m), await NewTallyWorkOrder(6m));
            // Plan creates one case plan for a work order and answers its GUID.
            async Task<string> Plan(string workOrder) => (string)((JArray)await Post("LorrovexService/CreateTallyPackingPlan", new { packingPlan = new { WORK_ORDER_ID = workOrder, CASE_TYPE = carton, CREATE_MODE = "SPU", IS_CHILD_CASE_ID = "N" }, count = 1 }))[0];
            // first gets two plans (sequence 1 and 2), and second gets three.
            var deleted = await Plan(first);
            await Plan(first);
            foreach (var i in new[] { 1, 2, 3 })
                await Plan(second);

            // The first plan of first is deleted.
            await Post("LorrovexService/DeleteTallyPackingPlan", new { packingPlanGuids = new[] { deleted } });

            decimal[] Seqs(string workOrder) => Rows("SELECT SEQ_NO FROM tally_work_packing_plan WHERE WORK_ORDER_ID = @workOrder ORDER BY SEQ_NO", new { workOrder }).Select(r => StockData.Dec(r["SEQ_NO"])).ToArray();
            // first's remaining plan is renumbered from 2 to 1.
            Assert.Equal(new[] { 1m }, Seqs(first));
            // second's plans keep 1, 2 and 3.
            Assert.Equal(new[] { 1m, 2m, 3m }, Seqs(second));
        }

        [Fact]
        public async Task K2_Lorrovex_generating_case_ids_gives_each_parent_case_its_own_lines_and_its_child_cases_and_their_lines_the_parent_case()
        {
            var (carton, small) = (Key("CT"), Key("CT"));
            Exec("INSERT INTO carton (CARTON_ID, IS_ACTIVE, LENGTH, WIDTH, HEIGHT, VOLUME, GROSS_WGT, NET_WGT, TARE_WGT) VALUES (@carton, 'Y', 10, 20, 30, 0, 0, 0, 1.5), (@small, 'Y', 5, 5, 5, 0, 0, 0, 0.5)", new { carton, small });
            NumberRule("TALLY_WORK_PACKING_PLAN_SPU", "SPU");
            NumberRule("TALLY_WORK_PACKING_PLAN_SKU", "SKU");
            // A work order of three lines: 5, 7 and 3.
            var workOrder = await NewTallyWorkOrder(5m, 7m, 3m);
            // Plan makes a parent case (no parent given) or a child case of a smaller carton under
            // the given parent.
            async Task<string> Plan(string parent) => (string)((JArray)await Post("LorrovexService/CreateTallyPackingPlan", new { packingPlan = new { WORK_ORDER_ID = workOrder, CASE_TYPE = parent == null ? carton : small,
                CREATE_MODE = parent == null ? "SPU" : "SKU", IS_CHILD_CASE_ID = parent == null ? "N" : "Y", PARENT_ID = parent }, count = 1 }))[0];
            var (big1, big2, big3) = (await Plan(null), await Plan(null), await Plan(null));
            // Pack puts a quantity of one work order line into a plan, reading the line's SKU
            // first.
            async Task Pack(string plan, decimal line, decimal qty) => await Post("LorrovexService/CreateTallyPackingPlanDetail", new { tallyWorkOrderDetail = new { WORK_ORDER_ID = workOrder, LINE_ID = line,
                SKU_ID = Scalar("SELECT SKU_ID FROM tally_work_order_detail WHERE WORK_ORDER_ID = @workOrder AND LINE_ID = @line", new { workOrder, line }) }, packingPlanGuid = plan, packingQty = qty });
            foreach (var (parent, line, qty) in new[] { (big1, 1m, 2m), (big1, 1m, 2m), (big2, 2m, 6m) })
                await Pack(await Plan(parent), line, qty);
            await Pack(big3, 1m, 1m);

            await Post("LorrovexService/TallyPackingPlanGeneralCaseId", new { workOrderId = workOrder });

            var cases = Rows("SELECT GUID, CASE_ID, PLAN_QTY FROM tally_work_packing_plan WHERE WORK_ORDER_ID = @workOrder AND IS_CHILD_CASE_ID = 'N'", new { workOrder }).ToDictionary(r => (string)r["GUID"]);
            // Parent plan quantities: 2 + 2 = 4, then 6, then 1.
            Assert.Equal((4m, 6m, 1m), (StockData.Dec(cases[big1]["PLAN_QTY"]), StockData.Dec(cases[big2]["PLAN_QTY"]), StockData.Dec(cases[big3]["PLAN_QTY"])));
            var lines = Rows("SELECT d.CASE_ID, d.CHILD_CASE_ID, d.CHILD_CASE_TYPE, p.PARENT_ID, p.PARENT_CASE_ID, p.CASE_ID AS OWN FROM tally_packing_plan_detail d JOIN tally_work_packing_plan p ON p.GUID = d.PACKING_PLAN_GUID WHERE d.WORK_ORDER_ID = @workOrder AND p.IS_CHILD_CASE_ID = 'Y'", new { workOrder });
            Assert.Equal(3, lines.Count);
            // Each child line carries its parent's case id as both PARENT_CASE_ID and CASE_ID, its
            // own case as CHILD_CASE_ID, and the small carton type.
            Assert.All(lines, l => Assert.Equal(((string)cases[(string)l["PARENT_ID"]]["CASE_ID"], (string)cases[(string)l["PARENT_ID"]]["CASE_ID"], (string)l["OWN"], small),
                ((string)l["PARENT_CASE_ID"], (string)l["CASE_ID"], (string)l["CHILD_CASE_ID"], (string)l["CHILD_CASE_TYPE"])));
            Assert.Equal(new[] { 20, 15, 10 }, Rows("SELECT WORK_STATUS FROM tally_work_order_detail WHERE WORK_ORDER_ID = @workOrder ORDER BY LINE_ID", new { workOrder }).Select(r => Convert.ToInt32(r["WORK_STATUS"])));
        }

        [Fact]
        public async Task K2_Lorrovex_deleting_two_cases_keeps_the_equipment_of_the_case_whose_line_is_no_longer_new()
        {
            var goods = NewGoodsOfTwo(palletized: false);
            var (open, received) = ("C" + goods.Sku, "C" + goods.Sku2);
            // The owner's PO flow without its arrival step, so a line of a new receipt is received as it is.
            Exec("DELETE l FROM owner_rp_setting_list l JOIN owner_rp_setting s ON s.ORPS_GUID = l.ORPS_GUID WHERE s.OWNER_ID = @o AND l.EXECUTE_STEP_SC = 20; UPDATE owner_rp_setting SET IS_ARRIVAL = 'N' WHERE OWNER_ID = @o", new { o = goods.Owner });
            var receipt = (string)Assert.Single((JArray)await Post("ReceiptAppService/CreateReceiptAsPossible", new { editDTOs = new[] { new { OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual",
                ReceiptDetailList = new[] { new { SKU_ID = goods.Sku, EXPECTED_QTY = 2m, UOM_ID = "EA", CASE_ID = open }, new { SKU_ID = goods.Sku2, EXPECTED_QTY = 3m, UOM_ID = "EA", CASE_ID = received } } } } }))["DATA_ID"];
            // Only the second case's line is received (40): the first stays New.
            Assert.Equal("Y", (string)Assert.Single((JArray)await Post("ReceiptReceivingAppService/AutoReceivingAsPossible", new { receiptId = receipt, lineIds = new[] { 2m } }))["IS_OK"]);
            // Equipment statuses 10 and 20.
            await SysCodes(host.Client, "EquipmentStatus", 10, 20);
            // The received case's equipment is entered first: its equipment line is 1, the open case's is 2.
            foreach (var box in new[] { received, open })
                await Post("ReceiptEquipmentDetailService", new object[] { new { method = "Init", args = new { receiptId = receipt, equipmentId = "E" + box } },
                    new { method = "Create", args = new { data = new { RECEIPT_ID = receipt, EQUIPMENT_NO = "E" + box, EQUIPMENT_UDF3 = box } } } });

            // Both cases deleted in one call.
            var results = (JArray)await Post("LorrovexService/DeleteReceiptDetailByCaseId", new { receiptId = receipt, caseId = open + "," + received });

            // The open case is deleted, and the received case is refused.
            Assert.Equal(new[] { (open, "Y"), (received, "N") }, results.Select(r => ((string)r["DATA_ID"], (string)r["IS_OK"])));
            Assert.Equal(new[] { received }, Rows("SELECT CASE_ID FROM receipt_detail WHERE RECEIPT_ID = @receipt", new { receipt }).Select(r => (string)r["CASE_ID"]));
            // Only the received case's equipment remains.
            Assert.Equal(new[] { received }, Rows("SELECT EQUIPMENT_UDF3 FROM receipt_equipment_detail WHERE RECEIPT_ID = @receipt", new { receipt }).Select(r => (string)r["EQUIPMENT_UDF3"]));
            Assert.Equal(new[] { 1m, 1m }, Rows("SELECT LINE_ID FROM receipt_equipment_status WHERE RECEIPT_ID = @receipt", new { receipt }).Select(r => (decimal)r["LINE_ID"]));
        }

        [Fact]
        public async Task K2_Lorrovex_revoking_a_child_case_deletes_its_plan_lines_as_their_qty_goes_back_to_the_order()
        {
            var key = Key("");
            var (carton, parent, first, second) = ("CT" + key, "P" + key, "A" + key, "B" + key);
            Exec("INSERT INTO carton (CARTON_ID, IS_ACTIVE, LENGTH, WIDTH, HEIGHT, VOLUME, GROSS_WGT, NET_WGT, TARE_WGT) VALUES (@carton, 'Y', 10, 20, 30, 0, 0, 0, 1.5)", new { carton });
            var workOrder = await NewTallyWorkOrder(4m, 6m);
            // A pallet of two child cases: line 1 (2) in the first, line 2 (3) in the second.
            await Post("TallyWorkPackingPlanService/BatchCreate", new
            {
                editDtos = new object[]
                {
                    new { GUID = "G" + parent, WORK_ORDER_ID = workOrder, CASE_ID = parent, CASE_TYPE = carton, CREATE_MODE = "SPU", IS_CHILD_CASE_ID = "N", SEQ_NO = 1, PLAN_QTY = 5m },
                    new { GUID = "G" + first, WORK_ORDER_ID = workOrder, CASE_ID = first, CASE_TYPE = carton, CREATE_MODE = "SKU", IS_CHILD_CASE_ID = "Y", PARENT_ID = "G" + parent, PARENT_CASE_ID = parent, SEQ_NO = 1 },
                    new { GUID = "G" + second, WORK_ORDER_ID = workOrder, CASE_ID = second, CASE_TYPE = carton, CREATE_MODE = "SKU", IS_CHILD_CASE_ID = "Y", PARENT_ID = "G" + parent, PARENT_CASE_ID = parent, SEQ_NO = 2 }
                },
                datas = new[] { new { PACKING_PLAN_GUID = "G" + first, WORK_ORDER_ID = workOrder, ORDER_LINE_ID = 1, PACKING_QTY = 2 }, new { PACKING_PLAN_GUID = "G" + second, WORK_ORDER_ID = workOrder, ORDER_LINE_ID = 2, PACKING_QTY = 3 } },
                isAllMak = false
            });

            // Revoking the first child case.
            await Post("LorrovexService/RevokeOrderByCase", new { caseIds = new[] { first } });

            // Its plan line is gone.
            Assert.Equal(new[] { "G" + second }, Rows("SELECT PACKING_PLAN_GUID FROM tally_packing_plan_detail WHERE WORK_ORDER_ID = @workOrder", new { workOrder }).Select(r => (string)r["PACKING_PLAN_GUID"]));
            var lines = Rows("SELECT CAN_PACKING_QTY, COMPLETE_PACKING_QTY FROM tally_work_order_detail WHERE WORK_ORDER_ID = @workOrder ORDER BY LINE_ID", new { workOrder });
            Assert.Equal(new[] { (4m, 0m), (3m, 3m) }, lines.Select(l => ((decimal)l["CAN_PACKING_QTY"], (decimal)l["COMPLETE_PACKING_QTY"])));
        }

        [Fact]
        public async Task K2_Lorrovex_an_asn_received_by_lpn_gives_each_lines_history_the_sku_property_of_its_own_lot_line()
        {
            var goods = NewGoodsOfTwo(palletized: false);
            var receipt = await Arrived(host.Client, goods, (goods.Sku, 4m), (goods.Sku2, 3m));
            // Each lot line's SKU property is "P-" plus its SKU.
            Exec("UPDATE receipt_detail_lot SET SKU_PROPERTY = CONCAT('P-', SKU_ID) WHERE RECEIPT_ID = @receipt", new { receipt });

            // Both SKUs are received on one pallet.
            await Post("LorrovexService/ReceiveByLpnAndCase", new { receiveType = "lpn", lpnId = Key("LP"), list = new[] { new { SKU_ID = goods.Sku }, new { SKU_ID = goods.Sku2 } }, Loc = goods.Dock, receiptId = receipt, serialFrom = "" });

            var stored = Rows("SELECT SKU_ID, SKU_PROPERTY FROM receipt_detail_history WHERE RECEIPT_ID = @receipt ORDER BY SKU_ID", new { receipt });
            Assert.Equal(new[] { (goods.Sku, "P-" + goods.Sku), (goods.Sku2, "P-" + goods.Sku2) }, stored.ConvertAll(r => ((string)r["SKU_ID"], (string)r["SKU_PROPERTY"])));
        }

        [Fact]
        public async Task K2_Lorrovex_an_asn_line_part_received_by_a_scan_is_received_by_lpn_for_its_remaining_qty_only()
        {
            var goods = NewGoodsOfTwo(palletized: false);
            var receipt = await Arrived(host.Client, goods);
            // One unit scanned.
            await Post("ElroRenService", new object[] { new { method = "SetReceivingDatas", args = new { datas = new[] { new { RECEIPT_ID = receipt, SKU_ID = goods.Sku, LOC = goods.Dock, SERIAL_NO = Key("SN"), LPN_ID = Key("LP"), RECEIVED_QTY = 1m } } } }, new { method = "ExecuteReceiving" } });

            await Post("LorrovexService/ReceiveByLpnAndCase", new { receiveType = "lpn", lpnId = Key("LP"), list = new[] { new { SKU_ID = goods.Sku } }, Loc = goods.Dock, receiptId = receipt, serialFrom = "" });

            // 4 in total: the scanned 1 plus the 3 left on the line.
            Assert.Equal(4m, (decimal)Scalar("SELECT RECEIVED_QTY FROM receipt_detail WHERE RECEIPT_ID = @receipt AND SKU_ID = @sku", new { receipt, sku = goods.Sku }));
        }

        [Fact]
        public async Task K17_Prilalix_a_manual_putaway_of_less_than_the_stock_on_the_location_moves_only_the_requested_qty()
        {
            NumberRule("INV_MOVE", "MV");
            await SysCodes(host.Client, "MoveStatus", 10, 20, 30, 40, 50, 60, 70, 150);
            var goods = NewGoodsOfTwo();
            PutawayRule(goods);
            // 4 of the first SKU and 3 of the second put away at goods.Loc.
            await PutAwayStock(host.Client, goods, (goods.Sku, 4m), (goods.Sku2, 3m));

            await Post("PrilalixService/WrjPutawayIn", new { ownerId = goods.Owner, skuId = goods.Sku, loc = goods.Loc, toLoc = goods.Dock, qty = 3m, receiptTypes = new[] { "PO" } });
            await Post("PrilalixService/WrjPutawayIn", new { ownerId = goods.Owner, skuId = goods.Sku2, loc = goods.Loc, toLoc = goods.Dock, qty = 1m, receiptTypes = new[] { "PO" } });

            // 3 of 4 and 1 of 3 move to the dock, leaving 1 and 2 at goods.Loc.
            Assert.Equal(new[] { 3m, 1m, 1m, 2m }, new[] { StockData.OnLoc(goods.Sku, goods.Dock), StockData.OnLoc(goods.Sku, goods.Loc), StockData.OnLoc(goods.Sku2, goods.Dock), StockData.OnLoc(goods.Sku2, goods.Loc) });
        }

        [Fact]
        public async Task K7_QUARETOR_merging_a_small_item_container_into_an_empty_normal_asset_container_moves_its_lines_onto_a_new_target()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var (customer, from, to) = ("CU" + data.Run, "F" + data.Run, "E" + data.Run);
            Exec("INSERT INTO customer (CUSTOMER_ID, CUSTOMER_NAME, PALLET_VOLUME_LIMIT, PALLET_WEIGHT_LIMIT) VALUES (@customer, @customer, 0, 0)", new { customer });
            NumberRule("SHIPPING_CONTAINER", "SC");
            // 2 and 3 are picked for the customer, then attached to containers.
            var (order, picks) = await data.PickedOrder(2, 3, customer);
            await Post("ShippingContainerService/Attached", new { pickIds = picks });
            // The picks are small items, packed into a picking container on the source cart; the target is an asset container, normal and empty in the warehouse.
            Exec("UPDATE shipping_container SET STATUS = 30, LPN_NO = @from WHERE SHIPPING_CONTAINER_ID IN (SELECT SHIPPING_CONTAINER_ID FROM shipping_container_detail WHERE SHIPPING_ORDER_ID = @order);"
                 + " UPDATE shipping_pick_detail SET PICK_UDF1 = '小件' WHERE SHIPPING_ORDER_ID = @order;"
                 + " INSERT INTO container (CONTAINER_ID, CONTAINER_LOAD_STATUS_SC, CONTAINER_USE_STATUS_SC) VALUES (@to, '10', '10')", new { from, order, to });

            await Post("QUARETORService/MergeContainer", new { fromContainerId = from, toContainerId = to });

            var moved = Rows("SELECT c.STATUS, d.SKU_ID, d.SCONTAINER_QTY FROM shipping_container c JOIN shipping_container_detail d ON d.SHIPPING_CONTAINER_ID = c.SHIPPING_CONTAINER_ID WHERE c.LPN_NO = @to ORDER BY d.SKU_ID", new { to });
            // Both lines sit on the new container at 30.
            Assert.Equal(new[] { (30, data.Sku, 2m), (30, data.Sku2, 3m) }, moved.Select(r => (Convert.ToInt32(r["STATUS"]), (string)r["SKU_ID"], StockData.Dec(r["SCONTAINER_QTY"]))));
            // The new container's total is 2 + 3 = 5.
            Assert.Equal(5m, StockData.Dec(Scalar("SELECT TOTAL_QTY FROM shipping_container WHERE LPN_NO = @to", new { to })));
            // The source container is at 150.
            Assert.Equal(150, Convert.ToInt32(Scalar("SELECT STATUS FROM shipping_container WHERE LPN_NO = @from", new { from })));
            // The target's load status is "1040".
            Assert.Equal("1040", Scalar("SELECT CONTAINER_LOAD_STATUS_SC FROM container WHERE CONTAINER_ID = @to", new { to }));
        }

        [Fact]
        public async Task K8_Sony_picking_at_a_location_entered_by_its_logic_code_picks_the_lines_allocated_there()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var order = await data.AllocatedOrder(4, 3);
            // The logic code is "G" + the location.
            Exec("UPDATE location SET LOGIC_LOC = @logic WHERE LOC = @loc", new { logic = "G" + data.Loc, loc = data.Loc });

            // The quantity 7 is 4 + 3, the order's allocated quantities.
            await Post("SonyService/WavePickCaseByLocNew", new { pickIds = data.Picks(order), fromloc = "G" + data.Loc, qty = "7", pickpackuom = "EA" });

            // Both lines are picked in full, 4 and 3.
            Assert.Equal(new[] { 4m, 3m }, Rows("SELECT PICKED_QTY FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @order ORDER BY LINE_ID", new { order }).Select(r => (decimal)r["PICKED_QTY"]));
        }

        [Fact]
        public async Task K17_Solrilio_pre_qc_lines_of_a_later_arrival_reopen_the_completed_qc_order_and_its_qc_step()
        {
            var goods = NewGoodsOfTwo(palletized: false);
            NumberRule("QC", "QC");
            // Pre-QC is switched on, and step 45 is added at SEQ_NO 25 to the owner's flow, with a
            // GUID of the setting's GUID + "-45".
            Exec("UPDATE owner_rp_setting SET IS_PREQC = 'Y' WHERE OWNER_ID = @o;"
                 + "INSERT INTO owner_rp_setting_list (GUID, ORPS_GUID, EXECUTE_STEP_SC, SEQ_NO, WH_ID) SELECT CONCAT(ORPS_GUID, '-45'), ORPS_GUID, 45, 25, WH_ID FROM owner_rp_setting WHERE OWNER_ID = @o", new { o = goods.Owner });
            var receipt = await CreateReceipt(host.Client, goods);
            // Arrive scripts Init and then a part arrival of one line.
            object[] Arrive(decimal line, decimal qty) => new object[] { new { method = "Init", args = new { receiptid = receipt } }, new { method = "PartArrival", args = new { details = new[] { new { LINE_ID = line, ARRIVED_QTY = qty } } } } };
            await Post("ArrivalService", Arrive(1, 4));
            await Post("SolrilioService/CreatePreQc", new { receiptId = receipt });
            var qcId = (string)Scalar("SELECT QC_ID FROM qc WHERE RECEIPT_ID = @receipt", new { receipt });
            // The QC order is done with its line and its QC step (the one-key confirm refuses pre-QC lines).
            Exec("UPDATE qc SET QC_STATUS_SC = 30 WHERE QC_ID = @qcId; UPDATE qc_detail SET QC_STATUS_SC = 30 WHERE QC_ID = @qcId; UPDATE receipt_process_list SET PROCESS_STATUS = 30 WHERE RECEIPT_ID = @receipt AND EXECUTE_RPSTEP_SC = 45", new { qcId, receipt });

            await Post("ArrivalService", Arrive(2, 3));
            await Post("SolrilioService/CreatePreQc", new { receiptId = receipt });

            // The same QC order is reopened to 20.
            Assert.Equal(20, Convert.ToInt32(Scalar("SELECT QC_STATUS_SC FROM qc WHERE QC_ID = @qcId", new { qcId })));
            // Step 45 is back at 20.
            Assert.Equal(20, Convert.ToInt32(Scalar("SELECT PROCESS_STATUS FROM receipt_process_list WHERE RECEIPT_ID = @receipt AND EXECUTE_RPSTEP_SC = 45", new { receipt })));
        }
    }
}
