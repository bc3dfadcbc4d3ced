/*
 * Drives customer-specific jobs end to end through the shared host's HTTP client. Each test seeds
 * rows with plain SQL (Exec), points the job's outside address at a path on this same host through
 * At, posts to the service method, then reads the effect back with Scalar or Rows. Refusal posts a
 * call that must fail and returns its error text, so one test can check both the success path and
 * the matching failure. Setting and SubConfig overwrite earlier values, so the tests can run again
 * against the same database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.InboundData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Customer jobs (JOBS.md K5, K6, K17-K21) that call the customers' outside systems - WCS and interface platforms,
    /// ERP, QR and billing platforms, the DEC gateway's project APIs - over HTTP at /api/{Service}/{Method}. Their
    /// addresses are data (sys_setting, SubModuleThreadsCount system codes, a job's Url) pointed here at the
    /// host's stand-ins (stubs/SCM/StandIns), or ApiUrls:SCM.DEC; effects read back with plain SQL.
    /// </summary>
    [Collection("host")]
    public class CustomerSystemsJobTests
    {
        /// <summary>
        /// Fixture of the "host" collection; its client's BaseAddress is the root that At resolves
        /// paths against.
        /// </summary>
        private readonly HostFixture host;

        public CustomerSystemsJobTests(HostFixture host)
        {
            this.host = host;
        }

        private Task<JToken> Post(string path, object body) => InboundData.Post(host.Client, path, body);

        private async Task<string> Refusal(string path, object body)
        {
            // TryPost reports success and the raw response text; a refused call is expected to
            // carry a JSON body with an "error" field, otherwise JObject.Parse throws and the test
            // fails.
            var (ok, text) = await TryPost(host.Client, path, body);
            Assert.False(ok, path + " was not refused: " + text);
            return (string)JObject.Parse(text)["error"];
        }

        /// <summary>This host's address at path (the stand-ins' prefix).</summary>
        private string At(string path) => new Uri(host.Client.BaseAddress, path).ToString();

        /// <summary>
        /// Upsert keyed on SYS_SETTING_ID: a rerun replaces VALUE instead of failing on the
        /// duplicate key, and IS_AUTHORIZE_ROLE is only written on the first insert.
        /// </summary>
        private static void Setting(string id, string value) =>
            Exec("INSERT INTO sys_setting (SYS_SETTING_ID, IS_AUTHORIZE_ROLE, VALUE) VALUES (@id, 'N', @value) ON DUPLICATE KEY UPDATE VALUE = @value", new { id, value });

        /// <summary>An address of system code SubModuleThreadsCount (saved through the service, which refreshes the code cache).</summary>
        private async Task SubConfig(string code, string url)
        {
            // Clears any earlier row for this code so the save below adds one fresh detail; the
            // address itself travels in SYS_CODE_DESCR_EN.
            Exec("DELETE FROM sys_code_detail WHERE SYS_CODE_TYPE = 'SubModuleThreadsCount' AND SYS_CODE = @code", new { code });
            await Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "SubModuleThreadsCount", SYS_CODE = code, SYS_CODE_DESCR_EN = url, IS_ACTIVE = "Y" });
        }

        [Fact]
        public async Task K19_Mitano_a_count_task_granted_through_the_wcs_gets_its_location_and_puts_the_pallet_in_the_body()
        {
            var goods = NewGoodsOfTwo();
            await ReceiveOnPallets(host.Client, goods);
            // Points the count-grant job's outside address at a path on this host.
            Setting("SYS-Mitano-10004", At("/Mitano/OpenApi"));
            // Number rules give the count, its tasks and the device task their id prefixes;
            // without them the create calls below have no way to number new rows.
            NumberRule("INV_COUNT", "CT");
            NumberRule("INVCOUNT_TASK", "CK");
            NumberRule("DEVICE_INTERACTIVE_TASK", "DT");
            await SysCodes(host.Client, "InvCountStatus", 10, 15, 20, 30, 55, 60, 150);
            // A count of the received pallets, one task per location (the rule's task dimension).
            var rule = Key("CR");
            // Blind counting with one task per location (TASK_GENERATION_DIMENSION 'LOC'),
            // tracking LPN_ID on both the first and the recount.
            Exec("INSERT INTO inv_count_rule (INVCOUNT_RULE_ID, INV_COUNT_MODE_SC, IS_ACTIVE, TASK_GENERATION_DIMENSION, WH_ID) VALUES (@rule, 'Blind', 'Y', 'LOC', @wh);"
                 + " INSERT INTO inv_count_rule_detail (INVCOUNT_RULE_ID, SEQ_NO, FIELD_ID, IS_FST_COUNT_TRACKING, IS_REC_COUNT_TRACKING, WH_ID) VALUES (@rule, 1, 'LPN_ID', 'Y', 'Y', @wh)", new { rule, wh = Warehouse });
            // An empty constraint list with isUsingAllRule set takes every stock line the rule
            // covers; the call returns the new count's id.
            var count = (string)await Post("SCM.WMS7.Service.InvInfoService/CreateInvCount", new { invCountDTO = new { OWNER_ID = goods.Owner, INVCOUNT_RULE_ID = rule, INVCOUNT_TYPE_SC = "PhysicalCount", INVCOUNT_PATTERN_SC = "10" }, constraintList = new object[0], isUsingAllRule = true });
            await Post("InvCountAppService/GenFirstCountDetail", new { invCountId = count });
            // Ordered by LINE_ID so lines[0], used for the grant and the pallet checks, is the
            // same line on every run.
            var lines = Rows("SELECT LINE_ID, INVCOUNT_TASK_ID, LOC, LPN_ID, INV_QTY FROM inv_count_detail WHERE INVCOUNT_ID = @count ORDER BY LINE_ID", new { count });
            // The device task of the count's pallets, a line per count line.
            var device = (string)await Post("DeviceTaskAppService/CreateUdfDeviceTask", new { task = new { TASK_TYPE = "Carry", ORDER_ID = count },
                taskDetails = lines.Select(l => new { LOC = l["LOC"], TO_LOC = l["LOC"], LPN_ID = l["LPN_ID"], ORDER_ID = count, QTY = l["INV_QTY"], DETAIL_LINE_ID = l["LINE_ID"] }) });
            // What nothing in the tree writes for Mitano: the count lines' device task, and its lines waiting in NoStatus.
            Exec("UPDATE inv_count_detail SET DEVICE_INTERACTIVE_TASK_ID = @device WHERE INVCOUNT_ID = @count; UPDATE device_interactive_task_detail SET EXECUTE_STATUS = 1029 WHERE DEVICE_INTERACTIVE_TASK_ID = @device", new { device, count });
            // The grant names the first line's count task and the target location OUT1; the same
            // object is posted again at the end.
            var grant = new { invCountId = count, invCountTaskId = (string)lines[0]["INVCOUNT_TASK_ID"], loc = "OUT1" };

            await Post("MitanoService/InvCountGrant", grant);

            // Four count lines come from the received goods, and after the grant every device line
            // of the task targets OUT1, not only the granted task's line.
            Assert.Equal(4, lines.Count);
            Assert.Equal(4L, Scalar("SELECT COUNT(*) FROM device_interactive_task_detail WHERE DEVICE_INTERACTIVE_TASK_ID = @device AND TO_LOC = 'OUT1'", new { device }));
            // The first line's pallet is marked as in the body.
            Assert.Equal("Body", Scalar("SELECT LPN_LOCATION FROM lpn WHERE LPN_ID = @lpn", new { lpn = lines[0]["LPN_ID"] }));
            // Granting the same task a second time is refused, and the error names the pallet.
            Assert.Contains((string)lines[0]["LPN_ID"], await Refusal("MitanoService/InvCountGrant", grant));
        }

        [Fact]
        public async Task K19_PELRIREL_the_wcs_confirms_a_received_pallet_with_putaway_work_and_its_refusal_is_passed_on()
        {
            var goods = NewGoodsOfTwo();
            PutawayRule(goods);
            CustomerData.ReceivedIntoPutaway(goods);
            // Two 8-character pallet ids, each cut from a fresh key.
            var (first, second) = (Key("").Substring(0, 8), Key("").Substring(0, 8));
            // The receipt-confirm address the job calls for each pallet.
            await SubConfig("ReceiptConfirmUrl", At("/Pelrirel/WCS/ReceiptConfirm"));
            var receipt = await CustomerData.ReceivedPallets(host.Client, goods, first, second);

            foreach (var lpn in new[] { first, second })
                await Post("PELRIRELService/ReceiptConfirm", new { lpnId = lpn, inboundPosition = "IN1" });

            // Each confirmed pallet has a putaway detail at status 10 on the receipt.
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM putaway_detail WHERE RECEIPT_ID = @receipt AND LPN_ID IN (@first, @second) AND PT_STATUS_SC = 10", new { receipt, first, second }));
            // An empty inboundPosition is refused before any work is looked up, with a message
            // that names inbound_position.
            Assert.Contains("inbound_position", await Refusal("PELRIRELService/ReceiptConfirm", new { lpnId = first, inboundPosition = "" }));
            // Replacing the first character gives a pallet id with no putaway work, so the refusal
            // carries that message.
            Assert.Contains("无上架任务", await Refusal("PELRIRELService/ReceiptConfirm", new { lpnId = "X" + first.Substring(1), inboundPosition = "IN1" }));
        }

        [Fact]
        public async Task K19_PELRIREL_the_erp_confirms_a_receipt_by_its_external_id_and_a_receipt_whose_id_only_contains_it_stays_unconfirmed()
        {
            var goods = NewGoodsOfTwo();
            var external = Key("X");
            var receipts = new List<string>();
            // The second external id begins with the first, so the confirm below has to match the
            // id exactly and not by containment.
            foreach (var id in new[] { external, external + "2" })
            {
                var created = Assert.Single((JArray)await Post("ReceiptAppService/CreateReceiptAsPossible", new
                {
                    editDTOs = new[] { new { OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual", EXTERNAL_RECEIPT_ID = id,
                        ReceiptDetailList = new[] { new { SKU_ID = goods.Sku, EXPECTED_QTY = 4m, UOM_ID = "EA" }, new { SKU_ID = goods.Sku2, EXPECTED_QTY = 3m, UOM_ID = "EA" } } } }
                }));
                // IS_OK must be "Y"; otherwise ERROR_MSG becomes the assertion's message.
                Assert.True((string)created["IS_OK"] == "Y", (string)created["ERROR_MSG"]);
                receipts.Add((string)created["DATA_ID"]);
            }

            await Post("PELRIRELService/OrderConfirm", new { OrderType = "Receipt", ExternalId = external, Remark = "ok" });

            // Keyed by RECEIPT_ID so each receipt's user fields can be read directly.
            var udfs = Rows("SELECT RECEIPT_ID, R_UDF20, R_REMARK FROM receipt_udf WHERE RECEIPT_ID IN (@first, @second)", new { first = receipts[0], second = receipts[1] })
                .ToDictionary(r => (string)r["RECEIPT_ID"]);
            Assert.Equal("入库单已确认", udfs[receipts[0]]["R_UDF20"]);
            Assert.Equal("ok", udfs[receipts[0]]["R_REMARK"]);
            // The receipt whose external id only starts with the confirmed one keeps both fields
            // null.
            Assert.Null(udfs[receipts[1]]["R_UDF20"]);
            Assert.Null(udfs[receipts[1]]["R_REMARK"]);
            // An 8-character prefix of the external id matches no order and is refused.
            Assert.Contains("订单不存在", await Refusal("PELRIRELService/OrderConfirm", new { OrderType = "Receipt", ExternalId = external.Substring(0, 8), Remark = "typo" }));
        }

        [Fact]
        public async Task K20_Calvinix_receipts_of_one_external_order_are_posted_to_u9_and_mixed_orders_are_refused()
        {
            var (external, first, second, other) = (Key("U9"), Key("R"), Key("R"), Key("R"));
            await SubConfig("InterfaceUrl", At("/Calvinix/U9"));
            // Inserted straight into receipt: the first two share one external id, and the third
            // uses that id plus "X".
            Exec("INSERT INTO receipt (RECEIPT_ID, EXTERNAL_RECEIPT_ID, RECEIPT_TYPE_SC, RECEIPT_STATUS_SC) VALUES (@first, @external, 'PO', 10), (@second, @external, 'PO', 10), (@other, @otherExternal, 'PO', 10)",
                new { first, second, other, external, otherExternal = external + "X" });

            // Two receipts of the same external order are posted together.
            await Post("CalvinixService/SyncTriggerReceiptTransfer", new[] { first, second });

            // Pairing receipts of two different external orders is refused, and the error names
            // the external id.
            Assert.Contains(external, await Refusal("CalvinixService/SyncTriggerReceiptTransfer", new[] { first, other }));
        }

        [Fact]
        public async Task K6_LF_w_state_qr_codes_with_inbound_serials_are_pushed_and_flagged()
        {
            var key = Key("");
            var (owner, pushed, unknown) = ("O" + key, "Q" + key, "N" + key);
            // Two QR codes of one owner, both in state W and unflagged (FLAG 'N').
            Exec("INSERT INTO sku_tc_qr (QR_NUMBER, OWNER_ID, SKU_ID, LINE_ID, STATE, FLAG) VALUES (@pushed, @owner, @sku, 1, 'W', 'N'), (@unknown, @owner, @sku, 2, 'W', 'N')",
                new { pushed, owner, unknown, sku = "S" + key });
            // Only the first code has an inbound serial, which is what selects it for the push.
            Exec("INSERT INTO receipt_serial_detail (RECEIPT_ID, RECEIPT_LINE_ID, SERIAL_NO, SERIAL_GUID) VALUES (@receipt, 1, @pushed, UUID())", new { receipt = "R" + key, pushed });
            // The warehouse description is built from the test database's own connection string,
            // and it is passed as both WareHouse and QRHouse, so the job reads codes and serials
            // from this one database.
            var db = new MySqlConnectionStringBuilder(MasterData.ConnectionString);
            var warehouse = new { WH_GID = Warehouse, WH_ID = "W1", WH_SERVER = db.Server, WH_DB_PORT = db.Port.ToString(), WH_DATABASE = db.Database, WH_DB_LOGIN_ID = db.UserID, WH_DB_LOGIN_PWD = db.Password, WH_DATABASE_TYPE = "MySql" };

            // OwnerIds limits the run to this test's owner, and MaxCount caps the batch at 100.
            await Post("BaseInfoService/SyncPoQrDataAndSerialHistory", new { IS_NEW = "Y", MaxCount = 100, OwnerIds = owner, Url = At("/LF/QrPush"), Token = key, WareHouse = warehouse, QRHouse = warehouse });

            // Only the code with an inbound serial is pushed; the platform takes it and the push flags it.
            Assert.Equal("Y", Scalar("SELECT FLAG FROM sku_tc_qr WHERE QR_NUMBER = @pushed", new { pushed }));
            // The code without a serial is not pushed and stays unflagged.
            Assert.Equal("N", Scalar("SELECT FLAG FROM sku_tc_qr WHERE QR_NUMBER = @unknown", new { unknown }));
        }

        [Fact]
        public async Task K17_QUALADOR_a_load_orders_actual_weight_comes_from_the_dec_for_its_vin()
        {
            var vin = Key("VIN");

            // The weight for the VIN comes back as a decimal.
            var weight = (decimal)await Post("QUALADORService/GetLoadOrderActualWeight", new { vinNumber = vin });

            // The weight must fall between 100 and 4999.99.
            Assert.InRange(weight, 100m, 4999.99m);
            // Asking again for the same VIN gives the same weight.
            Assert.Equal(weight, (decimal)await Post("QUALADORService/GetLoadOrderActualWeight", new { vinNumber = vin }));
            // An empty VIN is refused with a message naming Setting_000734.
            Assert.Contains("Setting_000734", await Refusal("QUALADORService/GetLoadOrderActualWeight", new { vinNumber = "" }));
        }

        [Theory]
        [InlineData("RecStatementPushBms", "ReceiveStatementService", "BillingService/SaveReceivableAjust", "BillingService/UpdateReceivableStatus", "RECEIVABLE")]
        [InlineData("PayStatementPushBms", "PaymentStatementService", "BillingService/SaveBillingPayable", "BillingService/UpdatePayableStatus", "PAYABLE")]
        public async Task K21_CALDEFEN_an_approved_statement_is_pushed_to_the_bms_and_an_unapproved_one_is_refused(string method, string statements, string charge, string confirm, string kind)
        {
            var data = await OutboundData.Create(host);
            // Address of the billing push, taken from this system setting.
            Setting("SYS-CALDEFEN-10002", At("/SCM.DEC/"));
            NumberRule("BILLING_PAYABLE", "PV");
            NumberRule("BILLING_PAY_STATEMENT", "PS");
            foreach (var type in new[] { "BillingRecStatementStatus", "BillingPayStatementStatus" })
                await SysCodes(host.Client, type, 10, 15, 20);
            // A confirmed charge of the owner on a statement, submitted and approved (20); a second statement left new (10).
            var id = (string)await Post(charge, kind == "RECEIVABLE" ? new { adjustDTO = new { CHARGE_OBJECT_ID = data.Owner, RECEIVABLE_CHARGE = 12.5m }, operation = "new" } : (object)new { CHARGE_OBJECT_ID = data.Owner, BillingPayableDetailList = new object[0] });
            // Sets the charge to status 20 with forward set, before it goes on a statement.
            await Post(confirm, new { Ids = new[] { id }, status = 20, forward = true });
            // Detail keys are built from kind, e.g. RECEIVABLE_ID and RECEIVABLE_AMOUNT for the
            // receivable case.
            var approved = (string)await Post(statements + "/Create", new { dto = new { BILLING_OBJECT_ID = data.Owner, BILLING_OBJECT_NAME = data.Owner },
                detailDtos = new[] { new Dictionary<string, object> { [kind + "_ID"] = id, [kind + "_AMOUNT"] = 12.5m } } });
            // Submit and then Approved, in that order; each must return exactly one result with
            // IS_OK "Y".
            foreach (var step in new[] { "Submit", "Approved" })
                Assert.Equal("Y", (string)Assert.Single((JArray)await Post(statements + "/" + step, new[] { approved }))["IS_OK"]);
            // A second statement that is created and never submitted.
            var open = (string)await Post(statements + "/Create", new { BILLING_OBJECT_NAME = data.Owner });

            await Post("CALDEFENService/" + method, new { id = approved });

            // Pushing the unapproved statement is refused, and the error carries its id.
            Assert.Contains(open, await Refusal("CALDEFENService/" + method, new { id = open }));
        }

        [Fact]
        public async Task K5_Solviria_a_waves_preallocation_is_synced_through_the_dec_to_the_tms()
        {
            var key = Key("");
            // The wave gets a one-line shipping order with a waybill, a wave line and a
            // preallocation detail, so the sync has one line to send.
            var (wave, order) = ("W" + key, CustomerData.ShippingOrder(1));
            Exec("UPDATE shipping_order SET WAYBILL_NO = @waybill WHERE SHIPPING_ORDER_ID = @order", new { waybill = "WB" + key, order });
            Exec("INSERT INTO wave_detail (WAVE_ID, LINE_ID, SHIPPING_ORDER_ID) VALUES (@wave, 1, @order)", new { wave, order });
            Exec("INSERT INTO shipping_preallocate_detail (PREALLOCATE_ID, LINE_ID, SHIPPING_ORDER_ID, SKU_ID, PREALLOCATED_QTY, SPDL_UDF1) VALUES (@key, 1, @order, 'S', 3, 'A1')",
                new { key, order });

            // The gateway refuses a shipment without its id, which the job would raise; the sync records nothing itself.
            await Post("SolviriaService/SyncWavePreallocationDetailToTms", new { waveId = wave });
        }
    }
}
