/*
 * Integration tests that drive the warehouse service over HTTP through the shared host fixture,
 * seed rows directly with SQL helpers, and then read the database back to check what each call
 * stored. Each test builds its own goods with NewGoodsOfTwo, receives them on pallets, and
 * registers the number rules and status codes it needs. Ids come from Key so tests sharing the
 * "host" collection do not collide. The tests cover a count plan run, a receivable recalculated
 * after a rate change, manual allocation of a move line, and a value-added-service pick on a
 * drive-in location.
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
    /// Jobs that stopped on a protected or public field nothing set, over HTTP on data the
    /// program made; each test reads the job's stored result back.
    /// </summary>
    [Collection("host")]
    public class ProtectedFieldsJobTests
    {
        /// <summary>
        /// The fixture is shared by every class in the "host" collection, so its client and
        /// database outlive a single test; rows must be keyed per test.
        /// </summary>
        private readonly HostFixture host;

        public ProtectedFieldsJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task N7_an_enabled_count_plan_due_today_creates_a_count_of_its_owners_stock_and_counts_its_run()
        {
            var goods = NewGoodsOfTwo();
            await ReceiveOnPallets(host.Client, goods);
            // The count number rule and the count and plan status codes are registered before any
            // plan call.
            NumberRule("INV_COUNT", "CT");
            await SysCodes(host.Client, "InvCountStatus", 10, 15, 20, 30, 55, 60, 150);
            await SysCodes(host.Client, "InvCountPlanStatus", 10, 20, 150);
            var (plan, rule) = (Key("CP"), Key("CR"));
            // The rule's mode 'Blind' is what later shows up as the count's INVCOUNT_MODE_SC, and
            // its single detail tracks LPN_ID on first and recount.
            Exec("INSERT INTO inv_count_rule (INVCOUNT_RULE_ID, INV_COUNT_MODE_SC, IS_ACTIVE, WH_ID) VALUES (@rule, 'Blind', 'Y', @wh)", new { rule, wh = Warehouse });
            Exec("INSERT INTO inv_count_rule_detail (INVCOUNT_RULE_ID, SEQ_NO, FIELD_ID, IS_FST_COUNT_TRACKING, IS_REC_COUNT_TRACKING, WH_ID) VALUES (@rule, 1, 'LPN_ID', 'Y', 'Y', @wh)", new { rule, wh = Warehouse });
            // The constraint LOC = dock limits the count to the received dock stock. An
            // IntervalDays period of 1 day at midnight makes the plan due on the day it runs.
            await Post(host.Client, "InvCountPlanAppService/Create", new
            {
                entity = new
                {
                    INV_COUNT_PLAN_ID = plan, INV_COUNT_PLAN_NAME = "dock daily", IS_ACTIVE = "Y", TIME_REQUIREMENT_DAYS = 2,
                    OWNER_ID = goods.Owner, INVCOUNT_RULE_ID = rule, INVCOUNT_TYPE_SC = "PhysicalCount",
                    OrderConstraintDetails = new[] { new { TABLE_FIELD = "LOC", OPERATOR = "=", VALUE = goods.Dock } },
                    PeriodSettingEditDTO = new { EXEC_PERIOD = "IntervalDays", DAYS = 1, EXEC_TIME = "00:00:00" }
                }
            });
            // Status 20 with Forward true enables the plan; the execution call below comes after
            // this step.
            await Post(host.Client, "InvCountPlanAppService/UpdateStatus", new { info = new { Ids = new[] { plan }, Status = 20, Forward = true } });

            // The plan is executed directly instead of waiting for a scheduler.
            await Post(host.Client, "InvCountPlanAppService/ExecInvCountPlan", new { planId = plan });

            var count = Assert.Single(Rows("SELECT INVCOUNT_ID, OWNER_ID, INVCOUNT_MODE_SC, INV_COUNT_PLAN_NAME, INVCOUNT_REQUEST_DATE FROM inv_count WHERE INV_COUNT_PLAN_ID = @plan", new { plan }));
            Assert.Equal((goods.Owner, "Blind", "dock daily"), ((string)count["OWNER_ID"], (string)count["INVCOUNT_MODE_SC"], (string)count["INV_COUNT_PLAN_NAME"]));
            // TIME_REQUIREMENT_DAYS 2 sets the request date to the last second of the second day
            // after today: today 00:00 plus 3 days minus 1 second is 23:59:59 on today+2.
            Assert.Equal(DateTime.Today.AddDays(3).AddSeconds(-1), (DateTime)count["INVCOUNT_REQUEST_DATE"]);
            var lines = Rows("SELECT SKU_ID, LOC, INV_QTY FROM inv_count_detail WHERE INVCOUNT_ID = @id ORDER BY SKU_ID, INV_QTY", new { id = count["INVCOUNT_ID"] });
            // Lines are ordered by SKU, then quantity. The first SKU's stock is two lines of 2,
            // and the second SKU's is lines of 1 and 2, which is 7 units in all on the dock.
            Assert.Equal(new[] { (goods.Sku, 2m), (goods.Sku, 2m), (goods.Sku2, 1m), (goods.Sku2, 2m) }, lines.Select(l => ((string)l["SKU_ID"], Convert.ToDecimal(l["INV_QTY"]))));
            Assert.All(lines, l => Assert.Equal(goods.Dock, l["LOC"]));
            // ALREADY_EXEC_COUNT records how many times the plan has run; one run gives 1.
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT ALREADY_EXEC_COUNT FROM inv_count_plan WHERE INV_COUNT_PLAN_ID = @plan", new { plan })));

            // Run again the same day: the period has run, so no second count is made.
            await Post(host.Client, "InvCountPlanAppService/ExecInvCountPlan", new { planId = plan });
            // COUNT(*) comes back as a long, hence 1L. A single count row proves the second run
            // made nothing.
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM inv_count WHERE INV_COUNT_PLAN_ID = @plan", new { plan }));
        }

        [Fact]
        public async Task B2_a_receipts_receivable_recalculated_after_its_rate_changed_takes_the_new_price_and_logs_the_recalculation()
        {
            // The receivable numbering must exist before the receipt is charged.
            NumberRule("BILLING_RECEIVABLE", "AR");
            var goods = NewGoodsOfTwo();
            var receipt = await ReceiveOnPallets(host.Client, goods);
            // The owner's contract with one rate: 2 a received unit (as B2's charge test).
            var (contract, rate, method) = (Key("C"), Key("RT"), Key("PM"));
            // The contract starts at status 10. The price method bills
            // RECEIPT_DETAIL.RECEIVED_QTY, and the rate's only detail line prices it at 2. The
            // payment mode reuses the contract id as its own id.
            Exec("INSERT INTO billing_contract (CONTRACT_ID, CONTRACT_NAME, CHARGE_OBJECT_ID, CHARGE_OBJECT_NAME, CONTRACT_TYPE_SC, CONTRACT_MATCHING_TIMING_SC, RECEIVABLE_TYPE_SC, STATUS, EFFECTIVE_DATE, EXPIRATION_DATE, CURRENCY_SC, WH_ID)"
                 + " VALUES (@c, @c, @o, @o, 'Owner', '20', 'Receivable', 10, '2020-01-01', '2099-01-01', 'CNY', @wh);"
                 + "INSERT INTO billing_price_method (PRICE_METHOD_ID, PRICE_METHOD_NAME, BILLING_BUSINESS_TYPE_SC, VALUE_TABLE, VALUE_FIELD, IS_ACTIVE, WH_ID) VALUES (@m, @m, 'Inbound', 'RECEIPT_DETAIL', 'RECEIVED_QTY', 'Y', @wh);"
                 + "INSERT INTO billing_rate (RATE_ID, RATE_NAME, CONTRACT_ID, PRICE_METHOD_ID, CALCULATE_TYPE, CHARGE_TYPE_SC, LOW_CHARGE, TAX_RATE, WH_ID) VALUES (@rt, @rt, @c, @m, '10', 'InboundFee', 0, 0, @wh);"
                 + "INSERT INTO billing_rate_detail (RATE_ID, LINE_ID, PRICE, BREAK, PRICE_METHOD_ID, WH_ID) VALUES (@rt, 1, 2, 0, @m, @wh);"
                 + "INSERT INTO billing_contract_detail (CONTRACT_ID, LINE_ID, RATE_ID, IS_ACTIVE, WH_ID) VALUES (@c, 1, @rt, 'Y', @wh);"
                 + "INSERT INTO payment_mode (PAYMENT_MODE_ID, PAYMENT_MODE, CONTRACT_TYPE_SC, STANDARD_PAYMENT, BILLING_BUSINESS_TYPE_SC, CREDENCE_DATE_FIELD, WH_ID) VALUES (@c, '10', 'Owner', 'Y', 'Inbound', 'CREATED_DATE', @wh)",
                new { c = contract, o = goods.Owner, m = method, rt = rate, wh = Warehouse });
            // The payment mode is linked through the service before the contract's status is set
            // to 30 in SQL.
            await Post(host.Client, "BillingService/AddBillingContractPaymentMode", new { contractPayModes = new[] { new { CONTRACT_ID = contract, PAYMENT_MODE_ID = contract } } });
            Exec("UPDATE billing_contract SET STATUS = 30 WHERE CONTRACT_ID = @c", new { c = contract });
            // Charging the receipt at the old price of 2 creates the bill that will be
            // recalculated; its id is read from BILL_ID.
            var bill = (string)(await Post(host.Client, "InboundInfoService/ReceiptChargeCost", new { receiptid = receipt }))["BILL_ID"];
            // The price is raised only after the bill exists, so the recalculation has a changed
            // rate to pick up.
            Exec("UPDATE billing_rate_detail SET PRICE = 3 WHERE RATE_ID = @rate", new { rate });

            var result = Assert.Single((JArray)await Post(host.Client, "BillingService/RecalculateReceivable", new { receivableIds = new[] { bill } }));

            // The reply's ERROR_MSG becomes the failure message when IS_OK is not "Y".
            Assert.True((string)result["IS_OK"] == "Y", (string)result["ERROR_MSG"]);
            var line = Assert.Single(Rows("SELECT BILLING_QTY, BILLING_PRICE, RECEIVABLE_CHARGE FROM billing_receivable_detail WHERE RECEIVABLE_ID = @bill", new { bill }));
            // The 7 received units at the new price of 3 give 7 × 3 = 21.
            Assert.Equal((7m, 3m, 21m), (Dec(line["BILLING_QTY"]), Dec(line["BILLING_PRICE"]), Dec(line["RECEIVABLE_CHARGE"])));
            Assert.Equal(21m, Dec(Scalar("SELECT TOTAL_RECEIVABLE_CHARGE FROM billing_receivable WHERE RECEIVABLE_ID = @bill", new { bill })));
            // Exactly one billing_operation row carries that message key, so the recalculation is
            // logged once.
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM billing_operation WHERE BILLING_ID = @bill AND OPERATION_LOG LIKE '%Processor_BillingVoucher_000026%'", new { bill }));
        }

        [Fact]
        public async Task N2_a_move_line_is_allocated_by_hand_from_two_picks_of_its_stock_and_an_unknown_move_is_refused()
        {
            NumberRule("INV_MOVE", "MV");
            await SysCodes(host.Client, "MoveStatus", 10, 20, 30, 40, 50, 60, 70, 150);
            var goods = NewGoodsOfTwo();
            await ReceiveOnPallets(host.Client, goods);
            // Ordering by LPN_ID makes the choice deterministic: the first pallet of the first SKU
            // holding 2 units.
            var stock = Rows("SELECT LOT, KEY_LOT, LPN_ID, CASE_ID FROM inv_lot_loc_lpn_case WHERE SKU_ID = @s AND INV_QTY = 2 ORDER BY LPN_ID", new { s = goods.Sku })[0];
            await Post(host.Client, "SCM.WMS7.Service.InvInfoService/SaveInvMove", new { InvModelDto = new { OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, MOVE_TYPE_SC = "Normal" } });
            // The owner is new to this test, so its single move row is the header just saved.
            var moveId = (string)Scalar("SELECT MOVE_ID FROM inv_move WHERE OWNER_ID = @o", new { o = goods.Owner });
            // Operation "New" with allocation "N" saves the line unallocated, leaving it to the
            // manual allocation below. The line moves the pallet's 2 units from the dock to
            // goods.Loc.
            await Post(host.Client, "SCM.WMS7.Service.InvInfoService/SaveInvMoveInfo", new
            {
                operation = "New", allocation = "N",
                invMoveDetailList = new[] { new { MOVE_ID = moveId, OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = goods.Sku, PACK_ID = goods.Pack, LOC = goods.Dock, LPN_ID = stock["LPN_ID"], CASE_ID = stock["CASE_ID"], LOT = stock["LOT"], KEY_LOT = stock["KEY_LOT"], MOVE_QTY = 2, TO_LOC = goods.Loc } }
            });
            // Builds the request for line "1" of the given move. It has two picks of 1 from the
            // same pallet, which together cover the line's 2 units.
            object Allocate(string move) => new { moveid = move, lineid = "1", pickList = new[] { 1m, 1m }.Select(q => new { OWNER_ID = goods.Owner, SKU_ID = goods.Sku, LOT = stock["LOT"], LOC = goods.Dock, LPN_ID = stock["LPN_ID"], CASE_ID = stock["CASE_ID"], ALLOCATED_QTY = q }) };

            var result = Assert.Single((JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/ManualAllocate", Allocate(moveId)));

            Assert.True((string)result["IS_OK"] == "Y", (string)result["ERROR_MSG"]);
            // Each pick becomes its own pick-detail row of 1 that carries the line's TO_LOC.
            Assert.Equal(new[] { (1m, goods.Loc), (1m, goods.Loc) }, Rows("SELECT MOVE_QTY, TO_LOC FROM inv_move_pick_detail WHERE MOVE_ID = @moveId", new { moveId }).Select(r => (Dec(r["MOVE_QTY"]), (string)r["TO_LOC"])));
            Assert.Equal(2m, Dec(Scalar("SELECT MOVE_ALLOCATED_QTY FROM inv_move_detail WHERE MOVE_ID = @moveId", new { moveId })));
            // The move header reaches status 20 once its line is fully allocated.
            Assert.Equal(20, Convert.ToInt32(Scalar("SELECT MOVE_STATUS_SC FROM inv_move WHERE MOVE_ID = @moveId", new { moveId })));
            // The pallet's stock row on the dock now holds the full 2 as allocated.
            Assert.Equal(2m, Dec(Scalar("SELECT ALLOCATED_QTY FROM inv_lot_loc_lpn_case WHERE LPN_ID = @p AND LOC = @l", new { p = stock["LPN_ID"], l = goods.Dock })));
            // A freshly generated key names no saved move, so the same request is refused.
            var (ok, text) = await TryPost(host.Client, "SCM.WMS7.Service.InvInfoService/ManualAllocate", Allocate(Key("MV")));
            Assert.False(ok);
            Assert.Contains("AssetsManager_000018", text);
        }

        [Fact]
        public async Task V1_a_vas_pick_on_a_drive_in_location_takes_the_lines_allocated_on_the_scanned_pallet()
        {
            var goods = NewGoodsOfTwo();
            // The allocation rule is keyed by the owner id and assigned to the owner's SKU rules.
            // Together with the added lot attribute on the SKU's template, this is set before
            // receiving so the received stock carries it.
            Exec("INSERT INTO lot_template_detail (LOT_TEMPLATE_ID, LOT_ATTR_FIELD, LOT_ATTR_NO, LOT_ATTR_SEQNO, IS_ACTIVE, LOT_ATTR_WEB_VISIBLE, LOT_ATTR_TYPE, LOT_ATTR_VALUE) "
                 + "SELECT LOT_TEMPLATE_ID, 'LOT_ATTR02', '02', 2, 'Y', 'Y', '40', 'G2' FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s;"
                 + "INSERT INTO allocate_rule (ALLOCATE_RULE_ID, IS_ACTIVE) VALUES (@o, 'Y'); INSERT INTO allocate_rule_detail (ALLOCATE_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE) VALUES (@o, 1, 1, 'Y');"
                 + "UPDATE sku_rule SET ALLOCATE_RULE_ID = @o WHERE OWNER_ID = @o", new { o = goods.Owner, s = goods.Sku });
            await ReceiveOnPallets(host.Client, goods);
            // The dock becomes a drive-in location only after the goods are on it.
            Exec("UPDATE location SET LOC_CATEGORY_SC = 'DriveIn' WHERE LOC = @d", new { d = goods.Dock });
            NumberRule("VAS_ORDER", "VO");
            await SysCodes(host.Client, "VasStatus", 10, 30, 50, 70, 90, 150);
            // The create call returns the new order id as a plain string.
            var id = (string)await Post(host.Client, "VasOrderService/CreateVasOrder", new { OWNER_ID = goods.Owner, VAS_CLASS_TYPE = "PACK", ORDER_FROM_SC = "Manual", VAS_LOC = goods.Loc, VAS_PUTAWAY_LOC = goods.Loc });
            foreach (var sku in new[] { goods.Sku, goods.Sku2 })
                await Post(host.Client, "VasOrderService/SaveVasOrderDetail", new { VAS_ORDER_ID = id, OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = sku, VAS_QTY = 2m });
            // Each allocation result must report IS_OK "Y", with its ERROR_MSG as the failure
            // text.
            Assert.All((JArray)await Post(host.Client, "VasOrderService/AutoAllocate", new { vasOrderId = id }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            var picks = Rows("SELECT SKU_ID, LPN_ID, ALLOCATED_QTY FROM vas_pick_detail WHERE VAS_ORDER_ID = @id ORDER BY SKU_ID", new { id });

            foreach (var pick in picks)
            {
                // Each confirmation scans the pallet and quantity the allocation chose, at the
                // dock.
                var picked = await Post(host.Client, "VasOrderService/ExecConfirmPick", new { pickDto = new { VAS_ORDER_ID = id, OWNER_ID = goods.Owner, SKU_ID = pick["SKU_ID"], LOC = goods.Dock, LPN_ID = pick["LPN_ID"], PICKED_QTY = pick["ALLOCATED_QTY"] } });
                Assert.True((string)picked["EXEC_RESULT"] == "Y", (string)picked["ERROR_MSG"]);
            }

            // The picked quantities, summed per SKU, match the 2 ordered for each.
            Assert.Equal(new[] { (goods.Sku, 2m), (goods.Sku2, 2m) }, Rows("SELECT SKU_ID, SUM(PICKED_QTY) Q FROM vas_pick_detail WHERE VAS_ORDER_ID = @id GROUP BY SKU_ID ORDER BY SKU_ID", new { id }).Select(r => ((string)r["SKU_ID"], Dec(r["Q"]))));
            // Both SKUs end with 2 units at goods.Loc, the order's VAS location.
            Assert.Equal((2m, 2m), (OnLoc(goods.Sku, goods.Loc), OnLoc(goods.Sku2, goods.Loc)));
        }
    }
}
