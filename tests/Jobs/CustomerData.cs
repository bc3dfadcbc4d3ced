using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.InboundData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Shared data of the customer job tests (JOBS.md K1-K21): the rows a customer flow starts from, put in by
    /// parameterized SQL with run-unique keys (no served method of these customers creates them), through the
    /// helpers of InboundData.
    /// </summary>
    public static class CustomerData
    {
        /// <summary>A run-unique int key, for tables keyed by an int the caller gives.</summary>
        public static int IntKey() => Guid.NewGuid().GetHashCode() & 0x3FFFFFFF;

        /// <summary>
        /// A tally work order of a new shipping order, with one line of qty, one weighed packing plan (case) holding it
        /// and the order's FQC status step; the order id and the plan's GUID.
        /// </summary>
        public static (string order, string plan) WeighedTallyWorkOrder(decimal qty)
        {
            var key = Key("");
            var (order, plan, shipping) = ("TW" + key, "TP" + key, "SO" + key);
            Exec("INSERT INTO shipping_order (SHIPPING_ORDER_ID, ORDER_STATUS_SC) VALUES (@shipping, 10)", new { shipping });
            Exec("INSERT INTO tally_work_order (WORK_ORDER_ID, SHIPPING_ORDER_ID, WORK_STATUS) VALUES (@order, @shipping, 50)", new { order, shipping });
            Exec("INSERT INTO tally_work_order_detail (WORK_ORDER_ID, LINE_ID, ORDER_QTY, WORK_STATUS) VALUES (@order, 1, @qty, 50)", new { order, qty });
            Exec("INSERT INTO tally_work_packing_plan (GUID, WORK_ORDER_ID, CASE_ID, WORK_STATUS, IS_CHILD_CASE_ID) VALUES (@plan, @order, @plan, 50, 'Y')", new { plan, order });
            Exec("INSERT INTO tally_packing_plan_detail (GUID, PACKING_PLAN_GUID, WORK_ORDER_ID, ORDER_LINE_ID, PACKING_QTY) VALUES (@id, @plan, @order, 1, @qty)",
                new { id = plan + "-1", plan, order, qty });
            Exec("INSERT INTO tally_work_status (GUID, ORDER_ID, STATUS, SEQ_NO) VALUES (@id, @order, 60, 10)", new { id = order + "-60", order });
            return (order, plan);
        }

        /// <summary>A receipt with a line per (sku, expected qty), with the lines' and the receipt's UDF rows.</summary>
        public static string ReceiptWithUdfs(params (string sku, decimal qty)[] lines)
        {
            var receipt = Key("R");
            Exec("INSERT INTO receipt (RECEIPT_ID, RECEIPT_STATUS_SC) VALUES (@receipt, 10)", new { receipt });
            Exec("INSERT INTO receipt_udf (RECEIPT_ID) VALUES (@receipt)", new { receipt });
            for (var line = 1; line <= lines.Length; line++)
            {
                var (sku, qty) = lines[line - 1];
                Exec("INSERT INTO receipt_detail (RECEIPT_ID, LINE_ID, SKU_ID, EXPECTED_QTY, REJECTED_QTY) VALUES (@receipt, @line, @sku, @qty, 0)", new { receipt, line, sku, qty });
                Exec("INSERT INTO receipt_detail_udf (RECEIPT_ID, LINE_ID) VALUES (@receipt, @line)", new { receipt, line });
            }
            return receipt;
        }

        /// <summary>
        /// A shipped order of its own order type (returned), closed yesterday, with two lines of new SKUs starting with "20"
        /// (priced by weight): line 1 of 40 x 25 kg costed per pallet (its SOD_UDF11), line 2 of 20 x 50 kg costed in bulk
        /// (the order's SO_UDF12); each SKU's material rates (per pallet 100, per ton 80, no tax).
        /// </summary>
        public static (string order, string orderType) ShippedOrderWithMaterialRates()
        {
            var key = Key("");
            var (order, orderType) = ("SO" + key, "K3" + key);
            Exec("INSERT INTO shipping_order (SHIPPING_ORDER_ID, ORDER_TYPE_SC, ORDER_STATUS_SC, CLOSED_DATE, PRODUCT_LINEID_TICKET_SEQ_NO, STOCKUP_STATUS_SC, TOTAL_ALLOCATED_QTY,"
                 + " TOTAL_GROSS_WGT, TOTAL_PICKED_QTY, TOTAL_REVIEWED_QTY, TOTAL_SHIPPED_QTY, TOTAL_STOCKUP_QTY) VALUES (@order, @orderType, 60, NOW() - INTERVAL 1 DAY, 0, 0, 0, 0, 0, 0, 60, 0)",
                new { order, orderType });
            Exec("INSERT INTO shipping_udf (SHIPPING_ORDER_ID, SO_UDF12) VALUES (@order, '散装')", new { order });
            foreach (var (line, qty, weight, costType) in new[] { (1, 40m, 25m, "整托"), (2, 20m, 50m, null) })
            {
                var sku = "20" + key + line;
                Exec("INSERT INTO shipping_order_detail (SHIPPING_ORDER_ID, LINE_ID, SKU_ID, ORDER_STATUS_SC, STOCKUP_STATUS_SC, ORDER_QTY, SHIPPED_QTY, GROSS_WGT, NET_WGT, VOLUME, STOCKUP_QTY) VALUES (@order, @line, @sku, 60, 0, @qty, @qty, @weight, @weight, 0, 0)",
                    new { order, line, sku, qty, weight });
                Exec("INSERT INTO shipping_detail_udf (SHIPPING_ORDER_ID, LINE_ID, SOD_UDF11) VALUES (@order, @line, @costType)", new { order, line, costType });
                Exec("INSERT INTO sku_material (ID, SKU_ID, IS_TAX_INCLUDED, TAX_RATE, SHIPPING_LPN, SHIPPING_TON) VALUES (@sku, @sku, 'N', 0, 100, 80)", new { sku });
            }
            return (order, orderType);
        }

        /// <summary>
        /// A second SKU of the outbound data's owner (its pack and allocate rule), with qty of stock on an LPN of its own in the
        /// data's location (after data.Stock); the SKU and the LPN.
        /// </summary>
        public static (string sku, string lpn) SecondSkuStock(OutboundData data, decimal qty)
        {
            var (sku, lot, lpn) = ("S2" + data.Run, "LOT2" + data.Run, "LPN2" + data.Run);
            Exec("INSERT INTO sku (OWNER_ID, SKU_ID, PACK_ID, IS_ACTIVE, WH_ID, SKU_NAME) VALUES (@o, @sku, @p, 'Y', 'T1.W1', @sku)", new { o = data.Owner, sku, p = data.Pack });
            Exec("INSERT INTO sku_rule (OWNER_ID, SKU_ID, ALLOCATE_RULE_ID) VALUES (@o, @sku, @o)", new { o = data.Owner, sku });
            Exec("INSERT INTO lot_attribute (LOT, KEY_LOT, OWNER_ID, SKU_OWNER_ID, SKU_ID, PACK_ID, CREATED_DATE) VALUES (@lot, CONCAT('K', @lot), @o, @o, @sku, @p, NOW())", new { lot, o = data.Owner, sku, p = data.Pack });
            Exec("INSERT INTO inv_lot (LOT, OWNER_ID, SKU_ID, INV_QTY, ALLOCATED_QTY, HOLD_QTY, PICKED_QTY, TAKEUP_QTY, UNIT_PRICE, VOLUME) VALUES (@lot, @o, @sku, @qty, 0, 0, 0, 0, 0, 0)", new { lot, o = data.Owner, sku, qty });
            Exec("INSERT INTO inv_lot_loc_lpn_case (LOT, KEY_LOT, LOC, LPN_ID, CASE_ID, OWNER_ID, SKU_OWNER_ID, SKU_ID, INV_QTY, ALLOCATED_QTY, HOLD_QTY, PICKED_QTY, PUTAWAY_QTY, STOCKUP_QTY, TAKEUP_QTY, BATCH, STATUS, WH_ID, CREATED_DATE)"
                 + " VALUES (@lot, CONCAT('K', @lot), @loc, @lpn, '*', @o, @o, @sku, @qty, 0, 0, 0, 0, 0, 0, 0, 'OK', 'T1.W1', NOW())", new { lot, loc = data.Loc, lpn, o = data.Owner, sku, qty });
            return (sku, lpn);
        }

        /// <summary>A further line (line id lineId) of the goods' SKU on a receipt of NewReceipt, expecting qty, in the receipt's status (New).</summary>
        public static void AddReceiptLine(string receipt, Goods goods, decimal lineId, decimal qty)
        {
            Exec("INSERT INTO receipt_detail (RECEIPT_ID, LINE_ID, RECEIPT_LINE_ID, ID, OWNER_ID, SKU_OWNER_ID, SKU_ID, PACK_ID, EXPECTED_QTY, ARRIVED_QTY, PALLETIZED_QTY, RECEIVED_QTY, REJECTED_QTY, RECEIPT_STATUS_SC, RECEIPT_TYPE_SC,"
                 + " DISTRIBUTE_STATUS_SC, HEIGHT, LENGTH, WIDTH, VOLUME, PREQC_QTY, QTY_RECEIVING, UNIT_PRICE, WH_ID) VALUES (@receipt, @lineId, @lineId, @id, @o, @o, @s, @p, @qty, 0, 0, 0, 0, 10, 'PO', 10, 0, 0, 0, 0, 0, 0, 0, @wh)",
                new { receipt, lineId, id = Guid.NewGuid().ToString("N"), o = goods.Owner, s = goods.Sku, p = goods.Pack, qty, wh = Warehouse });
            Exec("UPDATE receipt SET TOTAL_EXPECTED_QTY = TOTAL_EXPECTED_QTY + @qty WHERE RECEIPT_ID = @receipt", new { receipt, qty });
        }

        /// <summary>A New receipt of NewReceipt received without an arrival step (its flow: receiving, putaway): inspection receiving starts from New.</summary>
        public static void WithoutArrival(string receipt)
        {
            Exec("DELETE FROM receipt_process_list WHERE RECEIPT_ID = @receipt AND EXECUTE_RPSTEP_SC = 20", new { receipt });
            Exec("UPDATE receipt_process SET IS_RECEIPT_ARRIVAL = 'N', RECEIPT_OPERATION_FLOW = REPLACE(RECEIPT_OPERATION_FLOW, '{\"STEP\":20,\"STEP_NAME\":\"Arrival\",\"SEQ_NO\":20,\"STATUS\":10},', '') WHERE RECEIPT_ID = @receipt", new { receipt });
        }

        /// <summary>A shipping order of the customer with its gross weight on line lineId of the wave, with its transport row; the order id.</summary>
        public static string WaveOrder(string wave, decimal lineId, string customer, decimal grossWeight)
        {
            var order = Key("SO");
            Exec("INSERT INTO shipping_order (SHIPPING_ORDER_ID, WAVE_ID, CUSTOMER_ID, ORDER_STATUS_SC, PRODUCT_LINEID_TICKET_SEQ_NO, STOCKUP_STATUS_SC, TOTAL_ALLOCATED_QTY,"
                 + " TOTAL_GROSS_WGT, TOTAL_PICKED_QTY, TOTAL_REVIEWED_QTY, TOTAL_SHIPPED_QTY, TOTAL_STOCKUP_QTY) VALUES (@order, @wave, @customer, 10, 0, 0, 0, @grossWeight, 0, 0, 0, 0)",
                new { order, wave, customer, grossWeight });
            Exec("INSERT INTO wave_detail (WAVE_ID, LINE_ID, SHIPPING_ORDER_ID) VALUES (@wave, @lineId, @order)", new { wave, lineId, order });
            Exec("INSERT INTO shipping_transport (SHIPPING_ORDER_ID) VALUES (@order)", new { order });
            return order;
        }

        /// <summary>
        /// The goods' PO receipts are received without arrival or palletizing, and their receiving makes their putaway
        /// lines (the owner's SYS-10005); the putaway rule of PutawayRule is a configured-rule strategy.
        /// </summary>
        public static void ReceivedIntoPutaway(Goods goods)
        {
            Exec("DELETE FROM owner_rp_setting_list WHERE ORPS_GUID = (SELECT ORPS_GUID FROM owner_rp_setting WHERE OWNER_ID = @o) AND EXECUTE_STEP_SC IN (20, 30)", new { o = goods.Owner });
            Exec("UPDATE owner_rp_setting SET IS_ARRIVAL = 'N', IS_PALLETIZED = 'N' WHERE OWNER_ID = @o", new { o = goods.Owner });
            Exec("INSERT INTO owner_work_setting (OWNER_ID, SETTING_ID, VALUE) VALUES (@o, 'SYS-10005', 'Y')", new { o = goods.Owner });
            Exec("UPDATE putaway_strategy SET PROCESS_LOGIC_SC = 'ConfigureRule' WHERE PUTAWAY_STRATEGY_ID = @r", new { r = "PU" + goods.Sku });
        }

        /// <summary>The outbound data's SKUs take a lot template (LOT_ATTR01) and a receiving rule without QC, serials, vendors or shelf life.</summary>
        public static void SkuLotTemplate(OutboundData data)
        {
            var template = "LT" + data.Run;
            Exec("INSERT INTO lot_template (LOT_TEMPLATE_ID) VALUES (@template); UPDATE sku SET LOT_TEMPLATE_ID = @template WHERE OWNER_ID = @o;"
                 + " UPDATE sku_rule SET IS_TRACK_VENDOR = 'N', IS_QC = 'N', IS_SERIAL = 'N', IS_SHELF_LIFE = 'N' WHERE OWNER_ID = @o;"
                 + " INSERT INTO lot_template_detail (LOT_TEMPLATE_ID, LOT_ATTR_FIELD, LOT_ATTR_NO, LOT_ATTR_SEQNO, LOT_ATTR_MANDATORY_KEY, LOT_ATTR_MANDATORY_IN, IS_ACTIVE, LOT_ATTR_WEB_VISIBLE) VALUES (@template, 'LOT_ATTR01', '01', 1, 'Y', 'N', 'Y', 'N')", new { template, o = data.Owner });
        }

        /// <summary>
        /// The outbound data's owner receives receipts of type IP01 (New, Receiving, Putaway, Closed) onto a receiving
        /// location of its own (IN_LOC), with the number rules of receipts and receiving; the location.
        /// </summary>
        public static string CrossWarehouseReceiving(OutboundData data)
        {
            var (dock, flow) = ("D" + data.Run, "G" + data.Run);
            Exec("INSERT INTO location (LOC, LOC_NAME, IS_ACTIVE, STATUS, IS_MIXSKU, IS_MIXLOT, VOLUME, Y_COORD) VALUES (@dock, @dock, 'Y', 'OK', 'Y', 'Y', 0, 0)", new { dock });
            Exec("UPDATE owner SET IN_LOC = @dock WHERE OWNER_ID = @o", new { dock, o = data.Owner });
            SkuLotTemplate(data);
            Exec("INSERT INTO owner_rp_setting (ORPS_GUID, OWNER_ID, RECEIPT_TYPE_SC, IS_ACTIVE, IS_MANUL, IS_PO, IS_OMS, IS_EDI, IS_IMPORT, IS_ARRIVAL, IS_PUTAWAY, IS_QC, IS_PREQC, IS_PTQC, IS_PALLETIZED, WH_ID, EXECUTE_SEQ_NO)"
                 + " VALUES (@flow, @o, 'IP01', 'Y', 'Y', 'Y', 'Y', 'Y', 'Y', 'N', 'Y', 'N', 'N', 'N', 'N', @wh, 1)", new { flow, o = data.Owner, wh = Warehouse });
            foreach (var step in new[] { 10, 40, 60, 150 })
                Exec("INSERT INTO owner_rp_setting_list (GUID, ORPS_GUID, EXECUTE_STEP_SC, SEQ_NO, WH_ID) VALUES (@id, @flow, @step, @step, @wh)", new { id = flow + "-" + step, flow, step, wh = Warehouse });
            ReceivingRules();
            NumberRule("RECEIPT", "RE");
            return dock;
        }

        /// <summary>
        /// Orders of one line each (the outbound data's SKU, of qtys) for a customer of their own, waved by a template that
        /// stocks up by store (WAVE_STOCKUP_MODE STORE, pick then sow, pallets split by location group) and stocked up
        /// through the wave (WaveStockupService.WaveAutoStockup) onto one pallet, which DistributeStockup makes a shipping
        /// container of pickMode. Put in first, the settings a user gives (the stock-up rule StockupFlow saves tracks the
        /// location): a distribute rule, the customer's pallet limits, the pack's case size and weight level, the container
        /// status codes; the stock's lot takes product property OK (what receiving gives a lot whose template keeps
        /// SKU_PROPERTY, as QualityLots shows). The data, the orders and the container.
        /// </summary>
        public static async Task<(OutboundData data, string[] orders, string container)> StoreStockup(HostFixture host, string pickMode, params decimal[] qtys)
        {
            var (data, orders, wave) = await StoreWave(host, qtys);
            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("WaveStockupService/WaveAutoStockup", new { Waveids = new[] { wave } }))["IS_OK"]);
            var container = (string)Assert.Single(Rows("SELECT DISTINCT TO_LPN_ID FROM shipping_stockup_detail WHERE SHIPPING_ORDER_ID = @order", new { order = orders[0] }))["TO_LPN_ID"];
            await data.Post("WaveStockupService/DistributeStockup", new { waveId = wave, containerIds = new[] { container }, pickMode });
            return (data, orders, container);
        }

        /// <summary>
        /// What StoreStockup puts in before the stock-up: the orders of one line each (the outbound data's SKU, of qtys)
        /// waved by the STORE template, with its settings and 20 of the SKU in stock. The data, the orders and the wave.
        /// </summary>
        public static async Task<(OutboundData data, string[] orders, string wave)> StoreWave(HostFixture host, params decimal[] qtys)
        {
            var data = await OutboundData.Create(host);
            await data.StockupFlow();
            var template = await data.WaveTemplate("STORE");
            await data.Stock(20);
            var customer = "C" + data.Run;
            Exec("UPDATE lot_attribute SET SKU_PROPERTY = 'OK' WHERE LOT = @lot; INSERT INTO distribute_rule (DISTRIBUTE_RULE_ID, IS_ACTIVE) VALUES (@t, 'Y'); INSERT INTO distribute_rule_detail (DISTRIBUTE_RULE_ID, LINE_ID) VALUES (@t, 1);"
                 + " UPDATE wave_template SET DISTRIBUTE_RULE_ID = @t, WAVE_OPERATION_MODE = 'PICKTHENSOW', IS_LPN_SPLIT = 'Y' WHERE WAVE_TEMPLATE_ID = @t;"
                 + " INSERT INTO customer (CUSTOMER_ID, CUSTOMER_NAME, PALLET_VOLUME_LIMIT, PALLET_WEIGHT_LIMIT) VALUES (@customer, @customer, 1000, 1000);"
                 + " UPDATE pack_detail SET LENGTH = 10, WIDTH = 10, HEIGHT = 10 WHERE PACK_ID = @pack AND PACK_LEVEL = '3';"
                 + " INSERT INTO pack_detail (PACK_ID, PACK_LEVEL, QTY, PACK_QTY, UOM, UOM_ID, UOM_RATE, WH_ID) VALUES (@pack, '6', 1, 1, 'KG', 'KG', 1, 'T1.W1')",
                new { lot = data.Lot, t = template, customer, pack = data.Pack });
            foreach (var status in new[] { 10, 25, 30, 40, 50, 60 })
                await data.Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "ShippingContainerStatus", SYS_CODE = status.ToString(), SEQ_NO = status, IS_ACTIVE = "Y" });
            NumberRule("SHIPPING_CONTAINER", "SC");
            var orders = new string[qtys.Length];
            for (var i = 0; i < qtys.Length; i++)
                orders[i] = (string)await data.Post("ShippingOrderService/CreateOrder", new { SHIPPING_ORDER_ID = Key("SO"), OWNER_ID = data.Owner, ORDER_TYPE_SC = OutboundData.OrderType, CUSTOMER_ID = customer,
                    ShippingOrderDetailList = new[] { new { SKU_ID = data.Sku, ORDER_QTY = qtys[i] } } });
            await data.Post("OutboundInfoService/RunWave", new { waveTemplateId = template, shippingOrderIds = orders });
            var wave = (string)Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @order", new { order = orders[0] });
            return (data, orders, wave);
        }

        /// <summary>
        /// Lots of the goods' SKU received through the host (unpalletized goods: a manual PO receipt created, arrived and
        /// received): factory F1, team T1, machine M1, produced 2026-12-01, product property OK, one lot per pallet period
        /// (LOT_ATTR06 to LOT_ATTR07) of the given (start, qty), each ten days long; the lot template keeps these
        /// attributes, as a DALBEDEX quality notice matches stock by them. The receipt.
        /// </summary>
        public static async Task<string> QualityLots(HttpClient client, Goods goods, params (DateTime start, decimal qty)[] lots)
        {
            foreach (var (field, no) in new[] { ("LOT_ATTR02", 2), ("LOT_ATTR03", 3), ("LOT_ATTR06", 6), ("LOT_ATTR07", 7), ("PRODUCE_DATE", 11), ("SKU_PROPERTY", 12) })
                Exec("INSERT INTO lot_template_detail (LOT_TEMPLATE_ID, LOT_ATTR_FIELD, LOT_ATTR_NO, LOT_ATTR_SEQNO, LOT_ATTR_MANDATORY_KEY, LOT_ATTR_MANDATORY_IN, IS_ACTIVE, LOT_ATTR_WEB_VISIBLE)"
                     + " SELECT LOT_TEMPLATE_ID, @field, @no, @no, 'Y', 'N', 'Y', 'N' FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s", new { field, no = no.ToString("00"), o = goods.Owner, s = goods.Sku });
            var receipt = (string)Assert.Single((JArray)await Post(client, "ReceiptAppService/CreateReceiptAsPossible", new { editDTOs = new[] { new { OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual",
                ReceiptDetailList = lots.Select(l => new { SKU_ID = goods.Sku, EXPECTED_QTY = l.qty, UOM_ID = "EA", LOT_ATTR01 = "F1", LOT_ATTR02 = "T1", LOT_ATTR03 = "M1", PRODUCE_DATE = new DateTime(2026, 12, 1),
                    SKU_PROPERTY = "OK", LOT_ATTR06 = l.start.ToString("yyyy-MM-dd"), LOT_ATTR07 = l.start.AddDays(9).ToString("yyyy-MM-dd") }) } } }))["DATA_ID"];
            await Post(client, "ArrivalService/BatchExecute", new { datas = new[] { new { RECEIPT_ID = receipt } } });
            Assert.Equal("Y", (string)Assert.Single((JArray)await Post(client, "ReceiptReceivingAppService/AutoReceivingAsPossible", new { receiptId = receipt }))["IS_OK"]);
            return receipt;
        }

        /// <summary>
        /// A PO receipt of the goods (received straight into putaway: ReceivedIntoPutaway) with a line of each SKU on a
        /// pallet of its own (4 of Sku on first, 3 of Sku2 on second), received through the host: its putaway lines
        /// (PT_STATUS_SC 10) name the pallets. The receipt.
        /// </summary>
        public static async Task<string> ReceivedPallets(HttpClient client, Goods goods, string first, string second)
        {
            var receipt = (string)Assert.Single((JArray)await Post(client, "ReceiptAppService/CreateReceiptAsPossible", new { editDTOs = new[] { new { OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual",
                ReceiptDetailList = new[] { new { SKU_ID = goods.Sku, EXPECTED_QTY = 4m, UOM_ID = "EA", LPN_ID = first }, new { SKU_ID = goods.Sku2, EXPECTED_QTY = 3m, UOM_ID = "EA", LPN_ID = second } } } } }))["DATA_ID"];
            Assert.Equal("Y", (string)Assert.Single((JArray)await Post(client, "ReceiptReceivingAppService/AutoReceivingAsPossible", new { receiptId = receipt }))["IS_OK"]);
            return receipt;
        }

        /// <summary>A new shipping order (the columns its list view reads as numbers set) with lines 1..lines.</summary>
        public static string ShippingOrder(int lines, string externalOrderId = null)
        {
            var order = Key("SO");
            Exec("INSERT INTO shipping_order (SHIPPING_ORDER_ID, EXTERNAL_ORDER_ID, ORDER_STATUS_SC, PRODUCT_LINEID_TICKET_SEQ_NO, STOCKUP_STATUS_SC, TOTAL_ALLOCATED_QTY,"
                 + " TOTAL_GROSS_WGT, TOTAL_PICKED_QTY, TOTAL_REVIEWED_QTY, TOTAL_SHIPPED_QTY, TOTAL_STOCKUP_QTY) VALUES (@order, @externalOrderId, 10, 0, 0, 0, 0, 0, 0, 0, 0)",
                new { order, externalOrderId });
            for (var line = 1; line <= lines; line++)
                Exec("INSERT INTO shipping_order_detail (SHIPPING_ORDER_ID, LINE_ID, EXTERNAL_ORDER_ID, EXTERNAL_LINE_ID, SKU_ID, ORDER_STATUS_SC, STOCKUP_QTY) VALUES (@order, @line, @externalOrderId, @line, 'S', 10, 0)",
                    new { order, line, externalOrderId });
            return order;
        }
    }
}
