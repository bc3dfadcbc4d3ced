using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Shared setup of the outbound, VAS and billing job tests: one owner (OwnerService), with its pack, SKU, SKU
    /// rule and outbound flow for order type SO (parameterized SQL: their save services need data these tests do not
    /// own), keyed uniquely per run; calls to the host and plain SQL reads.
    /// </summary>
    public class OutboundData
    {
        public const string OrderType = "SO";

        private readonly HostFixture host;

        public string Run { get; } = Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper();

        public string Owner => "O" + Run;

        public string Sku => skuPrefix + Run;

        private string skuPrefix = "S";

        /// <summary>The owner's second SKU (same pack and allocate rule), for the orders of two lines.</summary>
        public string Sku2 => "T" + Run;

        public string Pack => "P" + Run;

        private OutboundData(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// An owner with a pack (EA 1, CS 10), an active SKU allocated by a one-line allocate rule, and an SO flow New, Allocate, Pick, Shipping, Closed,
        /// Cancelled; the order status, order step and invoice status codes (SysCodeService), which the status
        /// roll-back, the order steps and the receivables read.
        /// </summary>
        public static async Task<OutboundData> Create(HostFixture host, string skuPrefix = "S")
        {
            var data = new OutboundData(host) { skuPrefix = skuPrefix };
            Assert.True((bool)await data.Post("OwnerService/SaveOwnerAndLotAttr", new { OWNER_ID = data.Owner, OWNER_NAME = data.Owner }));
            await data.Exec("INSERT INTO pack (PACK_ID, WH_ID) VALUES (@p, 'T1.W1');" +
                            "INSERT INTO pack_detail (PACK_ID, PACK_LEVEL, QTY, PACK_QTY, UOM, UOM_ID, UOM_RATE, WH_ID) VALUES " +
                            "(@p, '1', 1, 1, 'EA', 'EA', 1, 'T1.W1'), (@p, '3', 10, 10, 'CS', 'CS', 10, 'T1.W1');" +
                            "INSERT INTO sku (OWNER_ID, SKU_ID, PACK_ID, IS_ACTIVE, WH_ID, SKU_NAME) VALUES (@o, @s, @p, 'Y', 'T1.W1', @s), (@o, @s2, @p, 'Y', 'T1.W1', @s2);" +
                            "INSERT INTO allocate_rule (ALLOCATE_RULE_ID, IS_ACTIVE) VALUES (@o, 'Y');" +
                            "INSERT INTO allocate_rule_detail (ALLOCATE_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE) VALUES (@o, 1, 1, 'Y');" +
                            "INSERT INTO sku_rule (OWNER_ID, SKU_ID, ALLOCATE_RULE_ID) VALUES (@o, @s, @o), (@o, @s2, @o);" +
                            "INSERT INTO owner_op_setting (OOPS_GUID, OWNER_ID, ORDER_TYPE_SC, IS_ACTIVE, IS_MANUL, WH_ID, IS_REVIEW, IS_LOADING, IS_WAVE, IS_STOCKUP, IS_HANDOVER, IS_WEIGHT) " +
                            "VALUES (@o, @o, @t, 'Y', 'Y', 'T1.W1', 'N', 'N', 'N', 'N', 'N', 'N');" +
                            "INSERT INTO owner_op_setting_list (GUID, OOPS_GUID, EXECUTE_STEP_SC, SEQ_NO, WH_ID) VALUES " +
                            "(CONCAT(@o, '-10'), @o, 10, 10, 'T1.W1'), (CONCAT(@o, '-20'), @o, 20, 20, 'T1.W1'), " +
                            "(CONCAT(@o, '-30'), @o, 30, 30, 'T1.W1'), (CONCAT(@o, '-60'), @o, 60, 40, 'T1.W1'), " +
                            "(CONCAT(@o, '-150'), @o, 150, 50, 'T1.W1'), (CONCAT(@o, '-160'), @o, 160, 60, 'T1.W1');",
                ("@p", data.Pack), ("@o", data.Owner), ("@s", data.Sku), ("@s2", data.Sku2), ("@t", OrderType));
            foreach (var type in new[] { "OrderStatus", "ExecuteOpStep" })
                foreach (var code in new[] { "10", "20", "30", "60", "150", "160" })
                    Assert.True((bool)await data.Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = type, SYS_CODE = code, IS_ACTIVE = "Y" }));
            foreach (var code in new[] { "10", "20", "30" })
                Assert.True((bool)await data.Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "BillingInvoiceStatus", SYS_CODE = code, IS_ACTIVE = "Y" }));
            // The number generator's keys of the receivables and their statements (NEXT_NUMBER_GEN), kept when present.
            foreach (var (key, prefix) in new[] { ("BILLING_RECEIVABLE", "RV"), ("BILLING_REC_STATEMENT", "RS") })
                await data.Exec("INSERT IGNORE INTO next_number_gen (KEY_NAME, ALPHA_PREFIX, BUFFER_SIZE, IS_DATE_BASED, IS_GUID, IS_INCREASE_LENGTH, IS_REF_TO_TABLE, " +
                                "IS_RESET_MONTH, IS_RESET_YEAR, LEADING_ZEROS, NEXT_NUMBER, TOTAL_LENGTH, WH_ID) VALUES (@k, @p, 1, 'N', 'N', 'Y', 'N', 'N', 'N', 'Y', 0, 8, 'T1.W1')",
                    ("@k", key), ("@p", prefix));
            return data;
        }

        /// <summary>A new SO of the owner with one line of the SKU (quantity in EA), through ShippingOrderService.CreateOrder.</summary>
        public async Task<string> CreateOrder(decimal qty, string orderId = null)
        {
            orderId ??= "SO" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();
            var id = (string)await Post("ShippingOrderService/CreateOrder", new
            {
                SHIPPING_ORDER_ID = orderId,
                OWNER_ID = Owner,
                ORDER_TYPE_SC = OrderType,
                ShippingOrderDetailList = new[] { new { SKU_ID = Sku, ORDER_QTY = qty } }
            });
            Assert.Equal(orderId, id);
            return id;
        }

        /// <summary>A new SO of the owner (for the customer, when given) with two lines: qty1 of the SKU (line 1) and qty2 of the second SKU (line 2).</summary>
        public async Task<string> CreateOrder(decimal qty1, decimal qty2, string customerId = null)
        {
            var orderId = "SO" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();
            Assert.Equal(orderId, (string)await Post("ShippingOrderService/CreateOrder", new
            {
                SHIPPING_ORDER_ID = orderId,
                OWNER_ID = Owner,
                ORDER_TYPE_SC = OrderType,
                CUSTOMER_ID = customerId,
                ShippingOrderDetailList = new[] { new { SKU_ID = Sku, ORDER_QTY = qty1 }, new { SKU_ID = Sku2, ORDER_QTY = qty2 } }
            }));
            return orderId;
        }

        /// <summary>A new order of two lines (qty1 of the SKU, qty2 of the second), allocated through AllocationAppService.AutoAllocateAsPossible.</summary>
        public async Task<string> AllocatedOrder(decimal qty1, decimal qty2, string customerId = null)
        {
            var orderId = await CreateOrder(qty1, qty2, customerId);
            Assert.Contains(((JArray)await Post("AllocationAppService/AutoAllocateAsPossible", new { shippingOrderId = orderId })), r => (string)r["IS_OK"] == "Y");
            return orderId;
        }

        /// <summary>A new order of two lines, allocated and its picks confirmed (ShippingPickService.ConfirmPick); its pick ids.</summary>
        public async Task<(string orderId, string[] picks)> PickedOrder(decimal qty1, decimal qty2, string customerId = null)
        {
            var orderId = await AllocatedOrder(qty1, qty2, customerId);
            var picks = Picks(orderId);
            Assert.All((JArray)await Post("ShippingPickService/ConfirmPick", new { pickIds = picks }), r => Assert.Equal("Y", (string)r["IS_OK"]));
            return (orderId, picks);
        }

        public string Loc => "L" + Run;

        public string Lot => "LOT" + Run;

        public string Lpn => "LPN" + Run;

        public string Lot2 => "LOU" + Run;

        public string Lpn2 => "LPM" + Run;

        /// <summary>
        /// Stock of the SKU that the allocation finds: qty on the owner's LPN in a location of its own (status OK), and
        /// the number rules of the pick lines and the stock transactions the outbound steps write.
        /// </summary>
        public async Task Stock(decimal qty)
        {
            await Exec("INSERT INTO location (LOC, LOC_NAME, IS_ACTIVE, STATUS, VOLUME, Y_COORD) VALUES (@l, @l, 'Y', 'OK', 0, 0);" +
                       "INSERT INTO lot_attribute (LOT, KEY_LOT, OWNER_ID, SKU_OWNER_ID, SKU_ID, PACK_ID, CREATED_DATE) VALUES (@lot, CONCAT('K', @lot), @o, @o, @s, @p, NOW());" +
                       "INSERT INTO inv_lot (LOT, OWNER_ID, SKU_ID, INV_QTY, ALLOCATED_QTY, HOLD_QTY, PICKED_QTY, TAKEUP_QTY, UNIT_PRICE, VOLUME) VALUES (@lot, @o, @s, @q, 0, 0, 0, 0, 0, 0);" +
                       "INSERT INTO inv_lot_loc_lpn_case (LOT, KEY_LOT, LOC, LPN_ID, CASE_ID, OWNER_ID, SKU_OWNER_ID, SKU_ID, INV_QTY, ALLOCATED_QTY, HOLD_QTY, PICKED_QTY, PUTAWAY_QTY, STOCKUP_QTY, TAKEUP_QTY, BATCH, STATUS, WH_ID, CREATED_DATE) " +
                       "VALUES (@lot, CONCAT('K', @lot), @l, @lpn, '*', @o, @o, @s, @q, 0, 0, 0, 0, 0, 0, 0, 'OK', 'T1.W1', NOW());" +
                       // The second SKU: the same quantity on a lot and LPN of its own, in the same location.
                       "INSERT INTO lot_attribute (LOT, KEY_LOT, OWNER_ID, SKU_OWNER_ID, SKU_ID, PACK_ID, CREATED_DATE) VALUES (@lot2, CONCAT('K', @lot2), @o, @o, @s2, @p, NOW());" +
                       "INSERT INTO inv_lot (LOT, OWNER_ID, SKU_ID, INV_QTY, ALLOCATED_QTY, HOLD_QTY, PICKED_QTY, TAKEUP_QTY, UNIT_PRICE, VOLUME) VALUES (@lot2, @o, @s2, @q, 0, 0, 0, 0, 0, 0);" +
                       "INSERT INTO inv_lot_loc_lpn_case (LOT, KEY_LOT, LOC, LPN_ID, CASE_ID, OWNER_ID, SKU_OWNER_ID, SKU_ID, INV_QTY, ALLOCATED_QTY, HOLD_QTY, PICKED_QTY, PUTAWAY_QTY, STOCKUP_QTY, TAKEUP_QTY, BATCH, STATUS, WH_ID, CREATED_DATE) " +
                       "VALUES (@lot2, CONCAT('K', @lot2), @l, @lpn2, '*', @o, @o, @s2, @q, 0, 0, 0, 0, 0, 0, 0, 'OK', 'T1.W1', NOW());",
                ("@l", Loc), ("@lot", Lot), ("@lpn", Lpn), ("@lot2", Lot2), ("@lpn2", Lpn2), ("@o", Owner), ("@s", Sku), ("@s2", Sku2), ("@p", Pack), ("@q", qty));
            InboundData.NumberRule("SHIPPING_PICK_DETAIL", "PK");
            InboundData.NumberRule("INV_TRANS", "TR");
        }

        /// <summary>
        /// The owner's SO flow takes a wave step (200) after New, for the orders created from now on; and a wave template
        /// of its own (active, one wave per owner, no waybill or carton steps; allocating when the wave runs, or, with a
        /// stock-up mode, leaving its orders to the wave's stock-up); the wave number rule.
        /// </summary>
        public async Task<string> WaveTemplate(string stockupMode = null)
        {
            var template = "WT" + Run;
            await Exec("INSERT INTO owner_op_setting_list (GUID, OOPS_GUID, EXECUTE_STEP_SC, SEQ_NO, WH_ID) VALUES (CONCAT(@o, '-200'), @o, 200, 15, 'T1.W1');" +
                       "UPDATE owner_op_setting SET IS_WAVE = 'Y' WHERE OOPS_GUID = @o;" +
                       "INSERT INTO wave_template (WAVE_TEMPLATE_ID, WAVE_TEMPLATE_NAME, IS_ACTIVE, IS_WAVE_AFTER_ALLOCATE, WAVE_GEN_MODE, IS_ALLOCATE_WAYBILL, IS_ORDER_ALLOCATED, " +
                       "IS_AUTO_GENERATE_WAVE_TASK, IS_AUTO_STOCKUP, IS_PRINT_WAYBILL, IS_ADVISE_CARTON, IS_REPLENISHMENT, CONTAINER_FULL_LOAD_RATE, ORDER_MAX_LINECOUNT, ORDER_MAX_QTY, " +
                       "ORDER_MAX_SKUCOUNT, ORDER_MIN_LINECOUNT, ORDER_MIN_QTY, ORDER_MIN_SKUCOUNT, WAVE_ORDER_MAX_COUNT, WAVE_PRIORITY, WAVE_STOCKUP_MODE) " +
                       "VALUES (@t, @t, 'Y', 'N', 'OWNER', 'N', 'N', 'N', 'N', 'N', 'N', 'N', 0, 0, 0, 0, 0, 0, 0, 0, 1, @m);",
                ("@o", Owner), ("@t", template), ("@m", (object)stockupMode ?? DBNull.Value));
            InboundData.NumberRule("WAVE", "WV");
            return template;
        }

        /// <summary>
        /// The template's own run (WaveTemplateAppService.CreateWaves) takes up to 10 orders, of the owner only (its order
        /// filter, as the template's order constraint is stored).
        /// </summary>
        public Task TemplateRun(string template)
        {
            return Exec("UPDATE wave_template SET WAVE_RUN_MAX_QTY = 10 WHERE WAVE_TEMPLATE_ID = @t;" +
                        "INSERT INTO wave_template_order_filter (WAVE_TEMPLATE_ID, LINE_ID, WAVE_FILTER_TABLE, WAVE_FILTER_FIELD, OPERATOR, WAVE_FILTER_VALUE) VALUES (@t, 1, 'SHIPPING_ORDER', 'OWNER_ID', '=', @o)",
                ("@t", template), ("@o", Owner));
        }

        /// <summary>
        /// The owner's SO flow takes a review step (40) after the pick, for the orders created from now on; the number
        /// rules of the packing lists and their cartons.
        /// </summary>
        public async Task ReviewFlow()
        {
            await Exec("INSERT INTO owner_op_setting_list (GUID, OOPS_GUID, EXECUTE_STEP_SC, SEQ_NO, WH_ID) VALUES (CONCAT(@o, '-40'), @o, 40, 35, 'T1.W1');" +
                       "UPDATE owner_op_setting SET IS_REVIEW = 'Y' WHERE OOPS_GUID = @o;", ("@o", Owner));
            InboundData.NumberRule("SHIPPING_PACKING", "PC");
            InboundData.NumberRule("SHIPPING_PACKING_DETAIL", "CT");
        }

        /// <summary>
        /// The owner's SO flow takes a weighing step (42) of the packed cartons after the review, for the orders created
        /// from now on, with its order status and step codes.
        /// </summary>
        public async Task WeightFlow()
        {
            await Exec("INSERT INTO owner_op_setting_list (GUID, OOPS_GUID, EXECUTE_STEP_SC, SEQ_NO, WH_ID) VALUES (CONCAT(@o, '-42'), @o, 42, 35.5, 'T1.W1');" +
                       "UPDATE owner_op_setting SET IS_WEIGHT = 'Y' WHERE OOPS_GUID = @o;", ("@o", Owner));
            foreach (var type in new[] { "OrderStatus", "ExecuteOpStep" })
                Assert.True((bool)await Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = type, SYS_CODE = "42", SEQ_NO = 42, IS_ACTIVE = "Y" }));
        }

        /// <summary>
        /// The owner's SO orders created from now on are stocked up (IS_STOCKUP, stock-up step 80, before the allocation)
        /// by an active stock-up rule of its own tracking the location and lot (StockupRuleService), set on the owner and its SKUs.
        /// </summary>
        public async Task StockupFlow()
        {
            var tracking = new[] { "LOC", "LOT" }.Select(f => new { FIELD_ID = f, IS_STOCKUP_TRACKING = "Y", IS_STOCKUP_SCAN = "N", IS_STOCKUP_SHOW = "N", IS_STOCKUP_LOTATTR = "N" }).ToArray();
            Assert.True((bool)await Post("StockupRuleService/SaveStockupRule", new { STOCKUP_RULE_ID = "SR" + Run, IS_ACTIVE = "Y", StockupRuleDetailList = tracking }));
            await Exec("INSERT INTO owner_op_setting_list (GUID, OOPS_GUID, EXECUTE_STEP_SC, SEQ_NO, WH_ID) VALUES (CONCAT(@o, '-80'), @o, 80, 18, 'T1.W1');" +
                       "UPDATE sku_rule SET STOCKUP_RULE_ID = @r WHERE OWNER_ID = @o;" +
                       "UPDATE owner SET STOCKUP_RULE_ID = @r WHERE OWNER_ID = @o;" +
                       "UPDATE owner_op_setting SET IS_STOCKUP = 'Y' WHERE OOPS_GUID = @o;", ("@o", Owner), ("@r", "SR" + Run));
        }

        /// <summary>
        /// The owner's SO flow takes a loading step (50) after the pick, for the orders created from now on, and loads
        /// carry out the orders' loading step (the warehouse's load flow mode, SYS-10096); the load
        /// mode of pick lines (LoadMode 20), the order's loading codes, the load's status codes (a load order gets one
        /// status row per code) and the load order number rule.
        /// </summary>
        public async Task LoadFlow()
        {
            await Exec("INSERT INTO owner_op_setting_list (GUID, OOPS_GUID, EXECUTE_STEP_SC, SEQ_NO, WH_ID) VALUES (CONCAT(@o, '-50'), @o, 50, 36, 'T1.W1');" +
                       "UPDATE owner_op_setting SET IS_LOADING = 'Y' WHERE OOPS_GUID = @o;" +
                       "INSERT INTO sys_setting (SYS_SETTING_ID, IS_AUTHORIZE_ROLE, VALUE) VALUES ('SYS-10096', 'N', 'Y') ON DUPLICATE KEY UPDATE VALUE = 'Y';", ("@o", Owner));
            foreach (var (type, code) in new[] { ("LoadMode", "20"), ("OrderStatus", "50"), ("ExecuteOpStep", "50"), ("LoadStatus", "10"), ("LoadStatus", "25"), ("LoadStatus", "30"), ("LoadStatus", "50") })
                Assert.True((bool)await Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = type, SYS_CODE = code, IS_ACTIVE = "Y" }));
            InboundData.NumberRule("LOAD_ORDER", "LD");
        }

        /// <summary>
        /// What an intercepted order's move back to stock needs: the SKUs' putaway rule, the move status codes and the
        /// move number rules.
        /// </summary>
        public async Task InterceptData()
        {
            await Exec("INSERT INTO putaway_rule (PUTAWAY_RULE_ID, IS_ACTIVE) VALUES (@o, 'Y');" +
                       "INSERT INTO putaway_rule_detail (PUTAWAY_RULE_ID, LINE_ID, IS_ACTIVE) VALUES (@o, 1, 'Y');" +
                       "UPDATE sku_rule SET PUTAWAY_RULE_ID = @o WHERE OWNER_ID = @o;", ("@o", Owner));
            foreach (var code in new[] { "10", "15", "20", "30", "40", "50", "55", "60", "70", "150" })
                Assert.True((bool)await Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "MoveStatus", SYS_CODE = code, IS_ACTIVE = "Y" }));
            InboundData.NumberRule("INV_MOVE", "MV");
        }

        public string Carrier => "C" + Run;

        /// <summary>
        /// The owner's SO flow takes a handover step (52) after the pick, for the orders created from now on; a carrier
        /// of its own that takes handover orders; the handover number rule.
        /// </summary>
        public async Task HandoverFlow()
        {
            await Exec("INSERT INTO owner_op_setting_list (GUID, OOPS_GUID, EXECUTE_STEP_SC, SEQ_NO, WH_ID) VALUES (CONCAT(@o, '-52'), @o, 52, 38, 'T1.W1');" +
                       "UPDATE owner_op_setting SET IS_HANDOVER = 'Y' WHERE OOPS_GUID = @o;" +
                       "INSERT INTO carrier (CARRIER_ID, CARRIER_NAME, IS_GENERATE_ORDER, IS_ACTIVE) VALUES (@c, @c, 'Y', 'Y');", ("@o", Owner), ("@c", Carrier));
            InboundData.NumberRule("HANDOVER_ORDER", "HO");
        }

        public string Workbench => "WB" + Run;

        /// <summary>
        /// A pick-and-sow workstation of its own (EquipmentManagementService: equipment type 100, module 拣货播种, its
        /// shipping setting keeping the workbench status in SO_UDF20); an active assignment rule of the module whose
        /// line gives the owner's orders (its order constraint) to that workstation (its equipment constraint), up to 5
        /// (WorkstationAssignmentRuleService, WorkstationAssignmentRuleAppService.CreateDetail); the container statuses
        /// and number rule of the sowing containers. The rule's id.
        /// </summary>
        public async Task<string> PickAndSowWorkbench()
        {
            await Post("EquipmentManagementService/AddOrUpdateEuqipment", new { esquipmentManagementEditDTO = new { EQUIPMENT_CODE = Workbench, EQUIPMENT_TYPE = "100", MODULE = "拣货播种" } });
            await Post("EquipmentManagementService/CreateWorkBenchSetting", new { equipmentCode = Workbench, module = "Shipping", type = "", jsonData = "{\"EXECUTE_STATUS_TAG\":\"SO_UDF20\"}" });
            foreach (var status in new[] { 10, 25, 30, 40, 50, 60 })
                await Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "ShippingContainerStatus", SYS_CODE = status.ToString(), SEQ_NO = status, IS_ACTIVE = "Y" });
            InboundData.NumberRule("SHIPPING_CONTAINER", "SC");
            var rule = "WR" + Run;
            await Post("WorkstationAssignmentRuleService/Create", new { entity = new { WS_ASSIGNMENT_RULE_ID = rule, IS_ACTIVE = "Y", MODULE = "拣货播种" } });
            await Post("WorkstationAssignmentRuleAppService/CreateDetail", new
            {
                detail = new
                {
                    WS_ASSIGNMENT_RULE_ID = rule, IS_ACTIVE = "Y", EXECUTION_ORDER = 1, MAXIMUM_ORDER_QUANTITY = 5, TASK_ASSIGNMENT_WAY = "Empty", TASK_DIMENSION = "SO",
                    OrderConstraintDetails = new[] { new { TABLE_NAME_SC = "SHIPPING_ORDER", TABLE_FIELD = "OWNER_ID", OPERATOR = "=", VALUE = Owner } },
                    EquipmentConstraintDetails = new[] { new { TABLE_NAME_SC = "EQUIPMENT_MANAGEMENT", TABLE_FIELD = "EQUIPMENT_CODE", OPERATOR = "=", VALUE = Workbench } }
                }
            });
            return rule;
        }

        /// <summary>A serial number of the SKU (or, with second, of the second SKU) in stock (inv_serial, status New) on its stock line of Stock; its number.</summary>
        public async Task<string> StockSerial(bool second = false)
        {
            var serial = (second ? "SM" : "SN") + Run;
            await Exec("INSERT INTO inv_serial (SERIAL_GUID, SERIAL_NO, OWNER_ID, SKU_ID, LOT, KEY_LOT, LOC, LPN_ID, CASE_ID, PACK_QTY, SERIAL_STATUS, DATA_STATUS, RECEIPT_LINE_ID) " +
                       "VALUES (@g, @n, @o, @s, @lot, CONCAT('K', @lot), @l, @lpn, '*', 1, 10, 0, 0)",
                ("@g", Guid.NewGuid().ToString("N")), ("@n", serial), ("@o", Owner), ("@s", second ? Sku2 : Sku), ("@lot", second ? Lot2 : Lot), ("@l", Loc), ("@lpn", second ? Lpn2 : Lpn));
            return serial;
        }

        /// <summary>A new order of qty of the SKU, allocated on the stock through AllocationAppService.AutoAllocateAsPossible.</summary>
        public async Task<string> AllocatedOrder(decimal qty)
        {
            var orderId = await CreateOrder(qty);
            var result = Assert.Single((JArray)await Post("AllocationAppService/AutoAllocateAsPossible", new { shippingOrderId = orderId }));
            Assert.Equal("Y", (string)result["IS_OK"]);
            return orderId;
        }

        /// <summary>The order's pick lines (PICK_ID).</summary>
        public string[] Picks(string orderId)
        {
            return InboundData.Rows("SELECT PICK_ID FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @orderId ORDER BY PICK_ID", new { orderId })
                .Select(r => (string)r["PICK_ID"]).ToArray();
        }

        /// <summary>A column of the order's header (shipping_order) or, with line, of its line 1 (shipping_order_detail), as a decimal.</summary>
        public decimal Order(string orderId, string column, bool line = false)
        {
            return Convert.ToDecimal(InboundData.Scalar($"SELECT {column} FROM {(line ? "shipping_order_detail" : "shipping_order")} WHERE SHIPPING_ORDER_ID = @orderId", new { orderId }));
        }

        /// <summary>The quantities of the stock line on the location (LOC) and the LPN, null when it has none.</summary>
        public System.Collections.Generic.Dictionary<string, object> StockLine(string loc)
        {
            return StockData.Line(Lot, loc, Lpn);
        }

        /// <summary>The quantities of the second SKU's stock line on the location, null when it has none.</summary>
        public System.Collections.Generic.Dictionary<string, object> StockLine2(string loc)
        {
            return StockData.Line(Lot2, loc, Lpn2);
        }

        /// <summary>A column of the order's line (shipping_order_detail), as a decimal.</summary>
        public decimal Line(string orderId, decimal lineId, string column)
        {
            return Convert.ToDecimal(InboundData.Scalar($"SELECT {column} FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @orderId AND LINE_ID = @lineId", new { orderId, lineId }));
        }

        /// <summary>The status (PROCESS_STATUS) of the order's step (EXECUTE_OPSTEP_SC).</summary>
        public int Step(string orderId, int step)
        {
            return Convert.ToInt32(InboundData.Scalar("SELECT PROCESS_STATUS FROM shipping_process_list WHERE ORDER_ID = @orderId AND EXECUTE_OPSTEP_SC = @step", new { orderId, step }));
        }

        /// <summary>POST /api/{path} with a JSON body; asserts success and gives the parsed answer (null when empty).</summary>
        public async Task<JToken> Post(string path, object body)
        {
            var (ok, answer) = await Try(path, body);
            Assert.True(ok, answer?.ToString());
            return answer;
        }

        /// <summary>POST /api/{path}; whether it succeeded, and the parsed answer (the {error, type} object on failure).</summary>
        public async Task<(bool, JToken)> Try(string path, object body)
        {
            var response = await host.Client.PostAsync("/api/" + path,
                new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            return (response.IsSuccessStatusCode, string.IsNullOrEmpty(text) ? null : JToken.Parse(text));
        }

        public async Task Exec(string sql, params (string, object)[] args)
        {
            await using var connection = await Open();
            await using var command = Command(connection, sql, args);
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>The first column of the first row, or null.</summary>
        public async Task<object> Scalar(string sql, params (string, object)[] args)
        {
            await using var connection = await Open();
            await using var command = Command(connection, sql, args);
            var value = await command.ExecuteScalarAsync();
            return value is DBNull ? null : value;
        }

        private async Task<MySqlConnection> Open()
        {
            var connection = new MySqlConnection(host.App.Services.GetRequiredService<IConfiguration>().GetConnectionString("scmwms"));
            await connection.OpenAsync();
            return connection;
        }

        private static MySqlCommand Command(MySqlConnection connection, string sql, (string, object)[] args)
        {
            var command = new MySqlCommand(sql, connection);
            foreach (var (name, value) in args)
                command.Parameters.AddWithValue(name, value);
            return command;
        }

        /// <summary>The owner's receiving location (IN_LOC), where Received puts the goods.</summary>
        public string Dock => "DK" + Run;

        /// <summary>
        /// Stock of the two SKUs received by the inbound jobs onto the Dock: a PO receipt of qty1 and qty2 with lot attribute 01
        /// attr (a lot of each receipt's own), arrived and received loose; the owner's PO flow, a lot template keyed on
        /// attribute 01 and the SKU rules' flags that receiving reads are set up (kept if they exist).
        /// </summary>
        public async Task Received(string attr, decimal qty1, decimal qty2)
        {
            await Exec("INSERT IGNORE INTO location (LOC, LOC_NAME, IS_ACTIVE, STATUS, IS_MIXSKU, IS_MIXLOT, VOLUME, Y_COORD) VALUES (@d, @d, 'Y', 'OK', 'Y', 'Y', 0, 0);" +
                       "INSERT IGNORE INTO lot_template (LOT_TEMPLATE_ID) VALUES (@o);" +
                       "INSERT IGNORE INTO lot_template_detail (LOT_TEMPLATE_ID, LOT_ATTR_FIELD, LOT_ATTR_NO, LOT_ATTR_SEQNO, LOT_ATTR_MANDATORY_KEY, LOT_ATTR_MANDATORY_IN, IS_ACTIVE, LOT_ATTR_WEB_VISIBLE) VALUES (@o, 'LOT_ATTR01', '01', 1, 'Y', 'N', 'Y', 'N');" +
                       "UPDATE sku SET LOT_TEMPLATE_ID = @o WHERE OWNER_ID = @o; UPDATE owner SET IN_LOC = @d WHERE OWNER_ID = @o;" +
                       "UPDATE sku_rule SET IS_TRACK_VENDOR = 'N', IS_QC = 'N', IS_SERIAL = 'N', IS_SHELF_LIFE = 'N' WHERE OWNER_ID = @o;" +
                       "INSERT IGNORE INTO owner_rp_setting (ORPS_GUID, OWNER_ID, RECEIPT_TYPE_SC, IS_ACTIVE, IS_MANUL, IS_PO, IS_OMS, IS_EDI, IS_IMPORT, IS_ARRIVAL, IS_PUTAWAY, IS_QC, IS_PREQC, IS_PTQC, IS_PALLETIZED, WH_ID, EXECUTE_SEQ_NO) " +
                       "VALUES (@o, @o, 'PO', 'Y', 'Y', 'Y', 'Y', 'Y', 'Y', 'Y', 'Y', 'N', 'N', 'N', 'N', 'T1.W1', 1);" +
                       "INSERT IGNORE INTO owner_rp_setting_list (GUID, ORPS_GUID, EXECUTE_STEP_SC, SEQ_NO, WH_ID) VALUES (CONCAT(@o, '-R10'), @o, 10, 10, 'T1.W1'), " +
                       "(CONCAT(@o, '-R20'), @o, 20, 20, 'T1.W1'), (CONCAT(@o, '-R40'), @o, 40, 40, 'T1.W1'), (CONCAT(@o, '-R60'), @o, 60, 60, 'T1.W1'), (CONCAT(@o, '-R150'), @o, 150, 150, 'T1.W1');",
                ("@o", Owner), ("@d", Dock));
            InboundData.ReceivingRules();
            InboundData.NumberRule("RECEIPT", "RE");
            var receiptId = (string)Assert.Single((JArray)await Post("ReceiptAppService/CreateReceiptAsPossible", new
            {
                editDTOs = new[] { new { OWNER_ID = Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual",
                    ReceiptDetailList = new[] { (Sku, qty1), (Sku2, qty2) }.Select(l => new { SKU_ID = l.Item1, EXPECTED_QTY = l.Item2, UOM_ID = "EA", LOT_ATTR01 = attr }) } }
            }))["DATA_ID"];
            await Post("ArrivalService/BatchExecute", new { datas = new[] { new { RECEIPT_ID = receiptId } } });
            await Post("ReceiptReceivingAppService/Receiving", new { receiptId });
        }
    }
}
