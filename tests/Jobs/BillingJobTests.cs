/*
 * Drives the billing services through the hosted HTTP API and checks the rows they leave behind.
 * It covers contracts and billing entities, VAS charges and their approval, charging a receipt and
 * the day's stock by a contract rate, and receivable adjustments with their status steps. It also
 * covers receivable and payment statements and the feed of receivables to the OMS. Most tests
 * start from OutboundData.Create, whose Post, Try, Exec and Scalar calls share one owner and one
 * run key. The charging tests instead build their own goods, contract, rate, price method and
 * payment mode through InboundData and then trigger the charge. Refusals are checked by the
 * message key in the answer and by rows left unchanged.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Billing jobs (JOBS.md B1-B4) over HTTP, on the shared setup of OutboundData.
    /// </summary>
    [Collection("host")]
    public class BillingJobTests
    {
        /// <summary>
        /// Shared host from the xUnit "host" collection; the tests reach it directly only where
        /// they call InboundData with its Client.
        /// </summary>
        private readonly HostFixture host;

        public BillingJobTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Builds the paged search body these services take: one Equal filter on the given field,
        /// first page of ten, sorted ascending on that same field. It is used to find a billing
        /// entity by id and to select an owner's stock history for charging.
        /// </summary>
        private static object Search(string field, string value)
        {
            return new
            {
                QueryModel = new { Items = new[] { new { Field = field, Method = "Equal", Value = value } } },
                PageInfo = new { CurrentPage = 1, PageSize = 10, SortField = field, SortDirection = "ASC" }
            };
        }

        [Fact]
        public async Task B1_two_contracts_keep_their_names_dates_and_currency_and_a_billing_entity_is_created_once()
        {
            var data = await OutboundData.Create(host);
            // Two contracts that differ in name, effective date and currency. Their ids carry the
            // run key, so each run writes its own contracts.
            foreach (var (id, name, from, currency) in new[] { ("CA" + data.Run, "Storage", "2027-01-01", "CNY"), ("CB" + data.Run, "Handling", "2027-02-01", "USD") })
            {
                // Both contracts belong to the run's owner and run to the same expiration date;
                // only the fields checked below differ.
                await data.Post("BillingService/SaveContract", new { contractDTO = new { CONTRACT_ID = id, CONTRACT_NAME = name, CHARGE_OBJECT_ID = data.Owner, EFFECTIVE_DATE = from, EXPIRATION_DATE = "2027-12-31", CURRENCY_SC = currency } });
                Assert.Equal(name, await data.Scalar("SELECT CONTRACT_NAME FROM billing_contract WHERE CONTRACT_ID = @c", ("@c", id)));
                // Each field is read back on its own. The effective date compares as a DateTime
                // parsed from the same string that was sent.
                Assert.Equal(DateTime.Parse(from), await data.Scalar("SELECT EFFECTIVE_DATE FROM billing_contract WHERE CONTRACT_ID = @c", ("@c", id)));
                Assert.Equal(currency, await data.Scalar("SELECT CURRENCY_SC FROM billing_contract WHERE CONTRACT_ID = @c", ("@c", id)));
            }

            var entity = "BE" + data.Run;
            // Create answers the id of the entity it made.
            Assert.Equal(entity, (string)await data.Post("BillingEntityService/Create", new { BILLING_ENTITY_ID = entity, BILLING_ENTITY_NAME = "first" }));
            // A second Create with the same id fails whatever the name. Try hands back the success
            // flag and the error body instead of the result.
            var (ok, error) = await data.Try("BillingEntityService/Create", new { BILLING_ENTITY_ID = entity, BILLING_ENTITY_NAME = "again" });
            Assert.False(ok);
            // The refusal is identified by Billing_000002 in the error text.
            Assert.Contains("Billing_000002", (string)error["error"]);
            // Edit finds the entity by id and renames it; the search by id then returns exactly
            // one row, carrying the new name.
            await data.Post("BillingEntityService/Edit", new { BILLING_ENTITY_ID = entity, BILLING_ENTITY_NAME = "renamed" });
            Assert.Equal("renamed", (string)Assert.Single((JArray)await data.Post("BillingEntityService/Search", Search("BILLING_ENTITY_ID", entity)))["BILLING_ENTITY_NAME"]);
        }

        [Fact]
        public async Task B2_vas_charge_lines_are_numbered_after_the_existing_ones_and_refused_once_the_charge_left_new()
        {
            var data = await OutboundData.Create(host);
            var charge = "VC" + data.Run;
            // The charge is inserted at status 10 with one Pack line as LINE_ID 1, straight into
            // the tables, so the service starts from an existing line.
            await data.Exec("INSERT INTO vas_charge (VAS_CHARGE_ID, VAS_CHARGE_STATUS, CHARGE_OBJECT_ID) VALUES (@c, 10, @o);" +
                            "INSERT INTO vas_charge_detail (VAS_CHARGE_ID, LINE_ID, CHARGE_TYPE_SC, TOTAL_AMOUNT) VALUES (@c, 1, 'Pack', 6)", ("@c", charge), ("@o", data.Owner));
            // The request body holds one line of 2 × 3 = 6 for the given charge type, with the
            // operation and import setting left empty.
            object Lines(string type) => new { operation = "", importsetting = (object)null, vasChargeDetailList = new[] { new { VAS_CHARGE_ID = charge, CHARGE_TYPE_SC = type, UNIT_PRICE = 2m, CHARGE_QTY = 3m, TOTAL_AMOUNT = 6m } } };

            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("BillingService/SaveVasChargeInfo", Lines("Label")))["IS_OK"]);
            Assert.Equal("Label", await data.Scalar("SELECT CHARGE_TYPE_SC FROM vas_charge_detail WHERE VAS_CHARGE_ID = @c AND LINE_ID = 2", ("@c", charge)));

            // Moving the charge to status 20 is what makes the same save be refused.
            await data.Exec("UPDATE vas_charge SET VAS_CHARGE_STATUS = 20 WHERE VAS_CHARGE_ID = @c", ("@c", charge));
            var refused = Assert.Single((JArray)await data.Post("BillingService/SaveVasChargeInfo", Lines("Sort")));
            Assert.Equal("N", (string)refused["IS_OK"]);
            // The refusal carries BillingService_000041, and the line count below stays at 2, so
            // nothing was added.
            Assert.Contains("BillingService_000041", (string)refused["ERROR_MSG"]);
            Assert.Equal(2L, Convert.ToInt64(await data.Scalar("SELECT COUNT(*) FROM vas_charge_detail WHERE VAS_CHARGE_ID = @c", ("@c", charge))));
        }

        /// <summary>
        /// VasChargeService.SaveVasCharge with approval: in a batch whose first charge is refused (it was approved before),
        /// the next charge is saved with its two lines and approved (20).
        /// </summary>
        [Fact]
        public async Task B2_a_vas_charge_saved_for_approval_after_a_refused_one_in_the_same_batch_is_approved()
        {
            var data = await OutboundData.Create(host);
            // The VasChargeStatus codes and the VC number rule are registered before SaveVasCharge
            // creates and numbers charges.
            await InboundData.SysCodes(host.Client, "VasChargeStatus", 10, 20, 30);
            InboundData.NumberRule("VAS_CHARGE", "VC");
            // A line's TOTAL_AMOUNT is price × quantity: 2 × 3 = 6, 1.5 × 4 = 6 and 0.5 × 12 = 6.
            object Line(string type, decimal price, decimal qty) => new { CHARGE_TYPE_SC = type, IS_BYRATE = "N", UNIT_PRICE = price, CHARGE_QTY = qty, TOTAL_AMOUNT = price * qty };
            // Two new charges are saved without approval (IsExamine false), and each takes its id
            // from the VC rule.
            await data.Post("VasChargeService/SaveVasCharge", new { vasChargs = new object[] { new { CHARGE_OBJECT_ID = data.Owner, DetailList = new[] { Line("Label", 2m, 3m) } },
                new { CHARGE_OBJECT_ID = data.Owner, DetailList = new[] { Line("Pack", 1.5m, 4m) } } }, IsExamine = false });
            // The charges are read back in id order; the test approves charges[0] alone first.
            var charges = await MasterData.Rows("SELECT VAS_CHARGE_ID FROM vas_charge WHERE CHARGE_OBJECT_ID = @o ORDER BY VAS_CHARGE_ID", ("@o", data.Owner));
            // Saving charges[0] with IsExamine true approves it, which makes the later batch
            // refuse it.
            await data.Post("VasChargeService/SaveVasCharge", new { vasChargs = new[] { new { VAS_CHARGE_ID = charges[0], CHARGE_OBJECT_ID = data.Owner, DetailList = new[] { Line("Label", 2m, 3m) } } }, IsExamine = true });

            // The batch lists the already approved charge first, then charges[1] with an extra
            // Sort line. The first is refused, and the second is still saved and approved.
            var answer = (string)await data.Post("VasChargeService/SaveVasCharge", new { vasChargs = new[] {
                new { VAS_CHARGE_ID = charges[0], CHARGE_OBJECT_ID = data.Owner, DetailList = new[] { Line("Label", 2m, 3m) } },
                new { VAS_CHARGE_ID = charges[1], CHARGE_OBJECT_ID = data.Owner, DetailList = new[] { Line("Pack", 1.5m, 4m), Line("Sort", 0.5m, 12m) } } }, IsExamine = true });

            // The answer names the refusal of the first charge by Billing_000046.
            Assert.Contains("Billing_000046", answer);
            Assert.Equal(20m, await data.Scalar("SELECT VAS_CHARGE_STATUS FROM vas_charge WHERE VAS_CHARGE_ID = @c", ("@c", charges[1])));
            // 12 is the batch's two lines, 6 + 6, so charges[1] was saved with its new Sort line.
            Assert.Equal(12m, await data.Scalar("SELECT SUM(TOTAL_AMOUNT) FROM vas_charge_detail WHERE VAS_CHARGE_ID = @c", ("@c", charges[1])));
            // The status history has a row for status 20 of charges[1] with its execution date
            // filled in.
            Assert.NotNull(await data.Scalar("SELECT EXECUTE_B_DATE FROM vas_charge_status WHERE VAS_CHARGE_ID = @c AND STATUS = 20", ("@c", charges[1])));
        }

        [Fact]
        public async Task B2_a_received_receipt_of_two_lines_is_charged_by_its_owners_contract_rate_once()
        {
            // Receivables made by the charge are numbered by the AR rule.
            InboundData.NumberRule("BILLING_RECEIVABLE", "AR");
            var goods = InboundData.NewGoodsOfTwo();
            // A receipt at status 40 whose first line received 4.
            var receipt = InboundData.NewReceipt(goods, status: 40, expected: 4, received: 4);
            // A second line of 3 of Sku2, received in full, gives the receipt 4 + 3 = 7 received
            // units.
            InboundData.Exec("INSERT INTO receipt_detail (RECEIPT_ID, LINE_ID, RECEIPT_LINE_ID, ID, OWNER_ID, SKU_OWNER_ID, SKU_ID, PACK_ID, EXPECTED_QTY, ARRIVED_QTY, PALLETIZED_QTY, RECEIVED_QTY, REJECTED_QTY, RECEIPT_STATUS_SC, RECEIPT_TYPE_SC, DISTRIBUTE_STATUS_SC, HEIGHT, LENGTH, WIDTH, VOLUME, PREQC_QTY, QTY_RECEIVING, UNIT_PRICE, WH_ID)"
                 + " VALUES (@r, 2, 2, @id, @o, @o, @s, @p, 3, 3, 0, 3, 0, 40, 'PO', 10, 0, 0, 0, 0, 0, 0, 0, @wh)",
                new { r = receipt, id = Guid.NewGuid().ToString("N"), o = goods.Owner, s = goods.Sku2, p = goods.Pack, wh = InboundData.Warehouse });
            // The owner's contract (matched when the order is made, "20") with one rate: 2 a received unit, its bill dated by the receipt's
            // creation (its own payment mode, added while the contract is open, 10; then effective, 30).
            var (contract, rate, method) = (InboundData.Key("C"), InboundData.Key("RT"), InboundData.Key("PM"));
            // The price method's value table and field, RECEIPT_DETAIL.RECEIVED_QTY, are the
            // quantity the rate multiplies, with one price line from break 0. The payment mode
            // takes the contract's own id, so the link below can name it.
            InboundData.Exec("INSERT INTO billing_contract (CONTRACT_ID, CONTRACT_NAME, CHARGE_OBJECT_ID, CHARGE_OBJECT_NAME, CONTRACT_TYPE_SC, CONTRACT_MATCHING_TIMING_SC, RECEIVABLE_TYPE_SC, STATUS, EFFECTIVE_DATE, EXPIRATION_DATE, CURRENCY_SC, WH_ID)"
                 + " VALUES (@c, @c, @o, @o, 'Owner', '20', 'Receivable', 10, '2020-01-01', '2099-01-01', 'CNY', @wh);"
                 + "INSERT INTO billing_price_method (PRICE_METHOD_ID, PRICE_METHOD_NAME, BILLING_BUSINESS_TYPE_SC, VALUE_TABLE, VALUE_FIELD, IS_ACTIVE, WH_ID) VALUES (@m, @m, 'Inbound', 'RECEIPT_DETAIL', 'RECEIVED_QTY', 'Y', @wh);"
                 + "INSERT INTO billing_rate (RATE_ID, RATE_NAME, CONTRACT_ID, PRICE_METHOD_ID, CALCULATE_TYPE, CHARGE_TYPE_SC, LOW_CHARGE, TAX_RATE, WH_ID) VALUES (@rt, @rt, @c, @m, '10', 'InboundFee', 0, 0, @wh);"
                 + "INSERT INTO billing_rate_detail (RATE_ID, LINE_ID, PRICE, BREAK, PRICE_METHOD_ID, WH_ID) VALUES (@rt, 1, 2, 0, @m, @wh);"
                 + "INSERT INTO billing_contract_detail (CONTRACT_ID, LINE_ID, RATE_ID, IS_ACTIVE, WH_ID) VALUES (@c, 1, @rt, 'Y', @wh);"
                 + "INSERT INTO payment_mode (PAYMENT_MODE_ID, PAYMENT_MODE, CONTRACT_TYPE_SC, STANDARD_PAYMENT, BILLING_BUSINESS_TYPE_SC, CREDENCE_DATE_FIELD, WH_ID) VALUES (@c, '10', 'Owner', 'Y', 'Inbound', 'CREATED_DATE', @wh)",
                new { c = contract, o = goods.Owner, m = method, rt = rate, wh = InboundData.Warehouse });
            // The payment mode is linked to the contract through the service while the contract is
            // still at status 10.
            await InboundData.Post(host.Client, "BillingService/AddBillingContractPaymentMode", new { contractPayModes = new[] { new { CONTRACT_ID = contract, PAYMENT_MODE_ID = contract } } });
            // The contract is made effective (30) only after that link, straight in the table.
            InboundData.Exec("UPDATE billing_contract SET STATUS = 30 WHERE CONTRACT_ID = @c", new { c = contract });

            // Charges the receipt and answers the id of the bill it made.
            var cost = await InboundData.Post(host.Client, "InboundInfoService/ReceiptChargeCost", new { receiptid = receipt });

            // Exactly one receivable exists for the receipt.
            var bill = Assert.Single(InboundData.Rows("SELECT RECEIVABLE_ID, CHARGE_OBJECT_ID, BILLING_BUSINESS_TYPE_SC, TOTAL_RECEIVABLE_CHARGE FROM billing_receivable WHERE BILLING_ORDER_ID = @receipt", new { receipt }));
            Assert.Equal((string)cost["BILL_ID"], bill["RECEIVABLE_ID"]);
            Assert.Equal(goods.Owner, bill["CHARGE_OBJECT_ID"]);
            Assert.Equal("Inbound", bill["BILLING_BUSINESS_TYPE_SC"]);
            // Total 14 = 7 received units × 2; the single detail line below shows how it was
            // reached.
            Assert.Equal(14m, Convert.ToDecimal(bill["TOTAL_RECEIVABLE_CHARGE"]));
            var line = Assert.Single(InboundData.Rows("SELECT RATE_ID, BILLING_QTY, BILLING_PRICE, RECEIVABLE_CHARGE FROM billing_receivable_detail WHERE RECEIVABLE_ID = @id", new { id = bill["RECEIVABLE_ID"] }));
            Assert.Equal(rate, line["RATE_ID"]);
            // The billing quantity adds both receipt lines, 4 + 3 = 7, on a single rate line.
            Assert.Equal(7m, Convert.ToDecimal(line["BILLING_QTY"]));
            Assert.Equal(2m, Convert.ToDecimal(line["BILLING_PRICE"]));
            Assert.Equal(14m, Convert.ToDecimal(line["RECEIVABLE_CHARGE"]));
            // Charging also marks the receipt as billed.
            Assert.Equal("Y", InboundData.Scalar("SELECT IS_BILLING FROM receipt WHERE RECEIPT_ID = @receipt", new { receipt }));

            // Charged once: asked again, the receipt answers its bill and makes no second one.
            Assert.Equal((string)cost["BILL_ID"], (string)(await InboundData.Post(host.Client, "InboundInfoService/ReceiptChargeCost", new { receiptid = receipt }))["BILL_ID"]);
            // The receipt still has one receivable after being charged again.
            Assert.Equal(1L, Convert.ToInt64(InboundData.Scalar("SELECT COUNT(*) FROM billing_receivable WHERE BILLING_ORDER_ID = @receipt", new { receipt })));
        }

        /// <summary>
        /// BillingService.CreateInventoryInvoice charges the day's stock snapshot (BaseInfoService.AutoExecInsetInvHis of an
        /// owner whose storage is billed by it) by the storage rate of the owner's contract: one receivable of the owner
        /// over both SKUs' stock, the snapshot marked billed.
        /// </summary>
        [Fact]
        public async Task B2_the_days_stock_of_two_skus_is_charged_by_the_owners_storage_rate()
        {
            InboundData.NumberRule("BILLING_RECEIVABLE", "AR");
            var goods = InboundData.NewGoodsOfTwo();
            // The owner's storage generation mode is set to DailyInv before the snapshot is taken.
            InboundData.Exec("UPDATE owner SET STORAGE_GEN_MODE = 'DailyInv' WHERE OWNER_ID = @o", new { o = goods.Owner });
            // 8 of Sku and 12 of Sku2 on the same location, each under a new LPN, 20 units in all.
            InboundData.NewStock(goods, 8, InboundData.Key("LPN"));
            // The Sku2 stock uses a Goods built from the first one with only the SKU swapped.
            InboundData.NewStock(new InboundData.Goods { Owner = goods.Owner, Sku = goods.Sku2, Pack = goods.Pack, Loc = goods.Loc }, 12, InboundData.Key("LPN"));
            var (contract, rate, method) = (InboundData.Key("C"), InboundData.Key("RT"), InboundData.Key("PM"));
            // The contract has the same shape as in the receipt test. Here the price method reads
            // INVENTORY_HISTORY.INV_QTY under business type Storage, and the rate prices 0.5 a
            // unit.
            InboundData.Exec("INSERT INTO billing_contract (CONTRACT_ID, CONTRACT_NAME, CHARGE_OBJECT_ID, CHARGE_OBJECT_NAME, CONTRACT_TYPE_SC, CONTRACT_MATCHING_TIMING_SC, RECEIVABLE_TYPE_SC, STATUS, EFFECTIVE_DATE, EXPIRATION_DATE, CURRENCY_SC, WH_ID)"
                 + " VALUES (@c, @c, @o, @o, 'Owner', '20', 'Receivable', 10, '2020-01-01', '2099-01-01', 'CNY', @wh);"
                 + "INSERT INTO billing_price_method (PRICE_METHOD_ID, PRICE_METHOD_NAME, BILLING_BUSINESS_TYPE_SC, VALUE_TABLE, VALUE_FIELD, IS_ACTIVE, WH_ID) VALUES (@m, @m, 'Storage', 'INVENTORY_HISTORY', 'INV_QTY', 'Y', @wh);"
                 + "INSERT INTO billing_rate (RATE_ID, RATE_NAME, CONTRACT_ID, PRICE_METHOD_ID, CALCULATE_TYPE, CHARGE_TYPE_SC, LOW_CHARGE, TAX_RATE, WH_ID) VALUES (@rt, @rt, @c, @m, '10', 'StorageFee', 0, 0, @wh);"
                 + "INSERT INTO billing_rate_detail (RATE_ID, LINE_ID, PRICE, BREAK, PRICE_METHOD_ID, WH_ID) VALUES (@rt, 1, 0.5, 0, @m, @wh);"
                 + "INSERT INTO billing_contract_detail (CONTRACT_ID, LINE_ID, RATE_ID, IS_ACTIVE, WH_ID) VALUES (@c, 1, @rt, 'Y', @wh);"
                 + "INSERT INTO payment_mode (PAYMENT_MODE_ID, PAYMENT_MODE, CONTRACT_TYPE_SC, STANDARD_PAYMENT, BILLING_BUSINESS_TYPE_SC, CREDENCE_DATE_FIELD, WH_ID) VALUES (@c, '10', 'Owner', 'Y', 'Storage', 'CREATED_DATE', @wh)",
                new { c = contract, o = goods.Owner, m = method, rt = rate, wh = InboundData.Warehouse });
            await InboundData.Post(host.Client, "BillingService/AddBillingContractPaymentMode", new { contractPayModes = new[] { new { CONTRACT_ID = contract, PAYMENT_MODE_ID = contract } } });
            InboundData.Exec("UPDATE billing_contract SET STATUS = 30 WHERE CONTRACT_ID = @c", new { c = contract });
            // Takes today's snapshot for the warehouse (isExcuteCurrentDay Y), which writes the
            // inventory_history rows that the charge reads and then marks.
            await InboundData.Post(host.Client, "BaseInfoService/AutoExecInsetInvHis", new { wh = new { WH_GID = InboundData.Warehouse, WH_ID = "W1" }, isExcuteCurrentDay = "Y" });

            // Charges the snapshot rows that the owner search selects; errMessage is passed empty.
            await InboundData.Post(host.Client, "BillingService/CreateInventoryInvoice", new { hissearchParameters = Search("OWNER_ID", goods.Owner), errMessage = "" });

            var bill = Assert.Single(InboundData.Rows("SELECT RECEIVABLE_ID, BILLING_BUSINESS_TYPE_SC, TOTAL_RECEIVABLE_CHARGE FROM billing_receivable WHERE CHARGE_OBJECT_ID = @o", new { o = goods.Owner }));
            // One Storage receivable of 20 units × 0.5 = 10.
            Assert.Equal(("Storage", 10m), ((string)bill["BILLING_BUSINESS_TYPE_SC"], Convert.ToDecimal(bill["TOTAL_RECEIVABLE_CHARGE"])));
            var line = Assert.Single(InboundData.Rows("SELECT RATE_ID, BILLING_QTY FROM billing_receivable_detail WHERE RECEIVABLE_ID = @id", new { id = bill["RECEIVABLE_ID"] }));
            // One detail line on the storage rate, with BILLING_QTY 8 + 12 = 20.
            Assert.Equal((rate, 20m), ((string)line["RATE_ID"], Convert.ToDecimal(line["BILLING_QTY"])));
            // Every snapshot row of the owner is marked billed, so none of them is left for a
            // later charge.
            Assert.All(InboundData.Rows("SELECT IS_BILLING FROM inventory_history WHERE OWNER_ID = @o", new { o = goods.Owner }), h => Assert.Equal("Y", h["IS_BILLING"]));
        }

        [Fact]
        public async Task B3_two_receivables_keep_their_charge_object_and_amount_and_are_confirmed_one_step_at_a_time()
        {
            var data = await OutboundData.Create(host);
            var ids = new System.Collections.Generic.List<string>();
            foreach (var amount in new[] { 120.5m, 80m })
            {
                // Each adjustment is saved as a new receivable (operation "new") and answers its
                // id.
                var id = (string)await data.Post("BillingService/SaveReceivableAjust", new { adjustDTO = new { CHARGE_OBJECT_ID = data.Owner, RECEIVABLE_CHARGE = amount }, operation = "new" });
                // A new receivable starts at status 10 with the owner and amount it was given.
                Assert.Equal(10m, await data.Scalar("SELECT STATUS FROM billing_receivable WHERE RECEIVABLE_ID = @id", ("@id", id)));
                Assert.Equal(data.Owner, await data.Scalar("SELECT CHARGE_OBJECT_ID FROM billing_receivable WHERE RECEIVABLE_ID = @id", ("@id", id)));
                Assert.Equal(amount, await data.Scalar("SELECT RECEIVABLE_CHARGE FROM billing_receivable WHERE RECEIVABLE_ID = @id", ("@id", id)));
                ids.Add(id);
            }

            // Jumping from 10 straight to 30 is refused with BillingService_000010.
            var (ok, error) = await data.Try("BillingService/UpdateReceivableStatus", new { Ids = new[] { ids[0] }, status = 30, forward = true });
            Assert.False(ok);
            Assert.Contains("BillingService_000010", (string)error["error"]);

            // One step, 10 to 20, is accepted.
            await data.Post("BillingService/UpdateReceivableStatus", new { Ids = new[] { ids[0] }, status = 20, forward = true });
            Assert.Equal(20m, await data.Scalar("SELECT STATUS FROM billing_receivable WHERE RECEIVABLE_ID = @id", ("@id", ids[0])));
            // The status history row for 20 shows admin as the user who ran it.
            Assert.Equal("admin", await data.Scalar("SELECT EXECUTE_BY FROM billing_invoice_status WHERE INVOICE_ID = @id AND STATUS = 20", ("@id", ids[0])));
        }

        [Fact]
        public async Task B4_a_receivable_statement_needs_its_billing_object_and_takes_two_confirmed_receivables()
        {
            var data = await OutboundData.Create(host);
            // A statement with an empty billing object name is refused with Billing_000017.
            var (ok, error) = await data.Try("ReceiveStatementService/Create", new { BILLING_OBJECT_NAME = "" });
            Assert.False(ok);
            Assert.Contains("Billing_000017", (string)error["error"]);

            // Created from a name alone, the statement answers its id and starts at status 10.
            var id = (string)await data.Post("ReceiveStatementService/Create", new { BILLING_OBJECT_NAME = data.Owner });
            Assert.Equal(10, Convert.ToInt32(await data.Scalar("SELECT STATEMENT_STATUS FROM billing_rec_statement WHERE STATEMENT_ID = @id", ("@id", id))));
            await data.Post("ReceiveStatementService/Edit", new { STATEMENT_ID = id, BILLING_OBJECT_NAME = "renamed" });
            Assert.Equal("renamed", await data.Scalar("SELECT BILLING_OBJECT_NAME FROM billing_rec_statement WHERE STATEMENT_ID = @id", ("@id", id)));

            // Two receivables of the owner, confirmed (20), go onto one statement, which marks them stated (40).
            var amounts = new[] { 120.5m, 80m };
            var receivables = new System.Collections.Generic.List<string>();
            foreach (var amount in amounts)
                receivables.Add((string)await data.Post("BillingService/SaveReceivableAjust", new { adjustDTO = new { CHARGE_OBJECT_ID = data.Owner, RECEIVABLE_CHARGE = amount }, operation = "new" }));
            // Both receivables are confirmed (20) in one call before the statement takes them.
            await data.Post("BillingService/UpdateReceivableStatus", new { Ids = receivables, status = 20, forward = true });
            // This form of Create passes the header as dto and one detail per receivable with its
            // amount, and it answers the new statement's id.
            var statement = (string)await data.Post("ReceiveStatementService/Create", new
            {
                dto = new { BILLING_OBJECT_ID = data.Owner, BILLING_OBJECT_NAME = data.Owner },
                detailDtos = new[] { new { RECEIVABLE_ID = receivables[0], RECEIVABLE_AMOUNT = amounts[0] }, new { RECEIVABLE_ID = receivables[1], RECEIVABLE_AMOUNT = amounts[1] } }
            });

            // The header amount is the sum of the details, 120.5 + 80 = 200.5.
            Assert.Equal(200.5m, await data.Scalar("SELECT RECEIVABLE_AMOUNT FROM billing_rec_statement WHERE STATEMENT_ID = @id", ("@id", statement)));
            foreach (var receivable in receivables)
            {
                // Each receivable on the statement is at 40 and points back at it.
                Assert.Equal(40m, await data.Scalar("SELECT STATUS FROM billing_receivable WHERE RECEIVABLE_ID = @id", ("@id", receivable)));
                Assert.Equal(statement, await data.Scalar("SELECT STATEMENT_ID FROM billing_receivable WHERE RECEIVABLE_ID = @id", ("@id", receivable)));
            }
        }

        /// <summary>
        /// A statement takes its steps from the statement status codes the schema ships: submitted, approved, then received
        /// in part (70) and in full (50), each step completed by the user.
        /// </summary>
        [Fact]
        public async Task B4_a_statement_is_submitted_approved_and_received_in_two_parts_through_its_shipped_steps()
        {
            var data = await OutboundData.Create(host);
            var receivables = new System.Collections.Generic.List<string>();
            foreach (var amount in new[] { 61.5m, 38.5m })
                receivables.Add((string)await data.Post("BillingService/SaveReceivableAjust", new { adjustDTO = new { CHARGE_OBJECT_ID = data.Owner, RECEIVABLE_CHARGE = amount }, operation = "new" }));
            // Both receivables are confirmed, totalling 61.5 + 38.5 = 100 for the statement.
            await data.Post("BillingService/UpdateReceivableStatus", new { Ids = receivables, status = 20, forward = true });
            var id = (string)await data.Post("ReceiveStatementService/Create", new
            {
                dto = new { BILLING_OBJECT_ID = data.Owner, BILLING_OBJECT_NAME = data.Owner },
                detailDtos = new[] { new { RECEIVABLE_ID = receivables[0], RECEIVABLE_AMOUNT = 61.5m }, new { RECEIVABLE_ID = receivables[1], RECEIVABLE_AMOUNT = 38.5m } }
            });

            // Submit and then Approved, each answering one row with IS_OK Y for the single
            // statement.
            foreach (var step in new[] { "Submit", "Approved" })
                Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("ReceiveStatementService/" + step, new { statementIds = new[] { id } }))["IS_OK"]);
            // Receipts of 60 and then 40. After the first, 100 − 60 = 40 stays open at status 70;
            // after the second nothing stays open and the status is 50.
            foreach (var (amount, status, left) in new[] { (60m, 70, 40m), (40m, 50, 0m) })
            {
                await data.Post("StatementReceiptService/Recipient", new { dto = new { STATEMENT_ID = id, RECEIPT_CHARGE = amount } });
                Assert.Equal(status, Convert.ToInt32(await data.Scalar("SELECT STATEMENT_STATUS FROM billing_rec_statement WHERE STATEMENT_ID = @id", ("@id", id))));
                Assert.Equal(left, await data.Scalar("SELECT UNRECEIPTED_AMOUNT FROM billing_rec_statement WHERE STATEMENT_ID = @id", ("@id", id)));
            }
            // Five status rows of the statement are completed (PROCESS_STATUS 30) by admin over
            // the steps above.
            Assert.Equal(5L, Convert.ToInt64(await data.Scalar("SELECT COUNT(*) FROM billing_rec_statement_status WHERE ORDER_ID = @id AND PROCESS_STATUS = 30 AND EXECUTE_BY = 'admin'", ("@id", id))));
        }

        /// <summary>
        /// A payment statement made with its two confirmed payables (20) marks them paid (40); a line taken off again gives
        /// its payable back the status it had, the other staying on the statement.
        /// </summary>
        [Fact]
        public async Task B4_a_payable_taken_off_a_payment_statement_gets_back_its_confirmed_status()
        {
            var data = await OutboundData.Create(host);
            // Payables and payment statements are numbered by these two rules.
            InboundData.NumberRule("BILLING_PAYABLE", "PY");
            InboundData.NumberRule("BILLING_PAY_STATEMENT", "PS");
            var payables = new System.Collections.Generic.List<string>();
            foreach (var amount in new[] { 57.3m, 22.4m })
                payables.Add((string)await data.Post("BillingService/SavePayableAjust", new { adjustDTO = new { CHARGE_OBJECT_ID = data.Owner, TOTAL_RPAYABLE_CHARGE = amount }, operation = "new" }));
            // Both payables are confirmed (20) in one call before the statement is made.
            await data.Post("BillingService/UpdatePayableStatus", new { Ids = payables, status = 20, forward = true });
            var statement = (string)await data.Post("PaymentStatementService/Create", new
            {
                dto = new { BILLING_OBJECT_ID = data.Owner, BILLING_OBJECT_NAME = data.Owner },
                detailDtos = new[] { new { PAYABLE_ID = payables[0], PAYABLE_AMOUNT = 57.3m }, new { PAYABLE_ID = payables[1], PAYABLE_AMOUNT = 22.4m } }
            });
            // Taken onto the statement, a payable is at 40.
            Assert.Equal(40m, await data.Scalar("SELECT STATUS FROM billing_payable WHERE PAYABLE_ID = @id", ("@id", payables[0])));

            await data.Post("PaymentStatementService/Delete", new { statementId = statement, lineIds = new[] { 1 } });

            // The removed payable is back at 20 and no longer tied to any statement.
            Assert.Equal(20m, await data.Scalar("SELECT STATUS FROM billing_payable WHERE PAYABLE_ID = @id", ("@id", payables[0])));
            Assert.Null(await data.Scalar("SELECT STATEMENT_ID FROM billing_payable WHERE PAYABLE_ID = @id", ("@id", payables[0])));
            // The other payable stays at 40 on the statement.
            Assert.Equal((40m, statement), ((decimal)await data.Scalar("SELECT STATUS FROM billing_payable WHERE PAYABLE_ID = @id", ("@id", payables[1])),
                (string)await data.Scalar("SELECT STATEMENT_ID FROM billing_payable WHERE PAYABLE_ID = @id", ("@id", payables[1]))));
            // The header amount drops to the remaining line: 79.7 − 57.3 = 22.4.
            Assert.Equal(22.4m, await data.Scalar("SELECT PAYABLE_AMOUNT FROM billing_pay_statement WHERE STATEMENT_ID = @id", ("@id", statement)));
        }

        /// <summary>
        /// A submitted and approved payment statement of two payables refuses a negative payment, its amounts and status
        /// staying as approved; a payment of 30 then leaves 49.7 open in part payment (50).
        /// </summary>
        [Fact]
        public async Task B4_a_negative_payment_on_an_approved_payment_statement_is_refused()
        {
            var data = await OutboundData.Create(host);
            InboundData.NumberRule("BILLING_PAYABLE", "PY");
            InboundData.NumberRule("BILLING_PAY_STATEMENT", "PS");
            // The pay statement status codes are registered for the steps this test takes.
            await InboundData.SysCodes(host.Client, "BillingPayStatementStatus", 10, 15, 20, 40, 50);
            var payables = new System.Collections.Generic.List<string>();
            foreach (var amount in new[] { 57.3m, 22.4m })
                payables.Add((string)await data.Post("BillingService/SavePayableAjust", new { adjustDTO = new { CHARGE_OBJECT_ID = data.Owner, TOTAL_RPAYABLE_CHARGE = amount }, operation = "new" }));
            await data.Post("BillingService/UpdatePayableStatus", new { Ids = payables, status = 20, forward = true });
            var id = (string)await data.Post("PaymentStatementService/Create", new
            {
                dto = new { BILLING_OBJECT_ID = data.Owner, BILLING_OBJECT_NAME = data.Owner },
                detailDtos = new[] { new { PAYABLE_ID = payables[0], PAYABLE_AMOUNT = 57.3m }, new { PAYABLE_ID = payables[1], PAYABLE_AMOUNT = 22.4m } }
            });
            // Submit and then Approved bring the statement to status 20, the state the payments
            // start from.
            foreach (var step in new[] { "Submit", "Approved" })
                Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("PaymentStatementService/" + step, new { statementIds = new[] { id } }))["IS_OK"]);

            // A payment of −10 is refused; only the success flag is kept.
            var (ok, _) = await data.Try("StatementPaymentService/Payment", new { dto = new { STATEMENT_ID = id, PAYMENT_CHARGE = -10m } });

            Assert.False(ok);
            // No payment row is written, and the statement stays approved at 20 with the full 57.3
            // + 22.4 = 79.7 still open.
            Assert.Equal(0L, Convert.ToInt64(await data.Scalar("SELECT COUNT(*) FROM billing_statement_payment WHERE STATEMENT_ID = @id", ("@id", id))));
            Assert.Equal((20, 79.7m), (Convert.ToInt32(await data.Scalar("SELECT STATEMENT_STATUS FROM billing_pay_statement WHERE STATEMENT_ID = @id", ("@id", id))),
                (decimal)await data.Scalar("SELECT UNPAYMENTED_AMOUNT FROM billing_pay_statement WHERE STATEMENT_ID = @id", ("@id", id))));
            // A payment of 30 leaves 79.7 − 30 = 49.7 open at status 50.
            await data.Post("StatementPaymentService/Payment", new { dto = new { STATEMENT_ID = id, PAYMENT_CHARGE = 30m } });
            Assert.Equal((50, 49.7m), (Convert.ToInt32(await data.Scalar("SELECT STATEMENT_STATUS FROM billing_pay_statement WHERE STATEMENT_ID = @id", ("@id", id))),
                (decimal)await data.Scalar("SELECT UNPAYMENTED_AMOUNT FROM billing_pay_statement WHERE STATEMENT_ID = @id", ("@id", id))));
        }

        [Fact]
        public async Task B3_new_receivables_are_sent_to_the_oms_with_their_charge_object_amount_and_charge_lines()
        {
            var data = await OutboundData.Create(host);
            // Each receivable is paired with the charge type that its one detail line gets.
            var sent = new[] { (amount: 120.5m, charge: "Receipt"), (amount: 80m, charge: "Storage") };
            var ids = new System.Collections.Generic.List<string>();
            foreach (var (amount, charge) in sent)
            {
                var id = (string)await data.Post("BillingService/SaveReceivableAjust", new { adjustDTO = new { CHARGE_OBJECT_ID = data.Owner, RECEIVABLE_CHARGE = amount }, operation = "new" });
                // Its charge line, as a charge run (B2) leaves it.
                await data.Exec("INSERT INTO billing_receivable_detail (RECEIVABLE_ID, LINE_ID, CHARGE_TYPE_SC, RECEIVABLE_CHARGE, WH_ID) VALUES (@id, 1, @charge, @amount, 'T1.W1')", ("@id", id), ("@charge", charge), ("@amount", amount));
                ids.Add(id);
            }

            // Asks for receivables at status 10, the status a new adjustment has; the answer uses
            // its own camel-case field names.
            var answer = (JArray)await data.Post("BaseInfoService/GetBillingReceivable", new { status = new[] { "10" } });

            // Zip pairs each id with the amount and charge it was made with, in creation order.
            foreach (var (id, (amount, charge)) in System.Linq.Enumerable.Zip(ids, sent))
            {
                // Single picks the receivable by id, so any other status-10 receivables in the
                // answer are ignored but each id must appear once.
                var receivable = System.Linq.Enumerable.Single(answer, r => (string)r["ReceivableId"] == id);
                // Each receivable keeps its charge object and amount, and is marked as coming from
                // WMS.
                Assert.Equal((data.Owner, amount, "WMS"), ((string)receivable["ChargeObjectId"], (decimal)receivable["ReceivableCharge"], (string)receivable["ReceivableFrom"]));
                // The receivable's one detail line carries its charge type and amount.
                var line = Assert.Single((JArray)receivable["DetailList"]);
                Assert.Equal((charge, amount), ((string)line["ChargeTypeSc"], (decimal)line["ReceivableCharge"]));
            }
        }
    }
}
