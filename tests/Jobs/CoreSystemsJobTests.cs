using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.InboundData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// The outside calls of the core services, over HTTP: the other warehouse's WMS, which is this host's WMS web API
    /// (host/WmsWebApi.cs at ApiUrls:SCM.WMS7.Apis; the suite's settings list one warehouse, so the other warehouse is
    /// this one) for inter-warehouse moves (N2) and transfer receipts' serials (I9); and the stand-ins in
    /// stubs/SCM/StandIns for the ERP's stock (N7, ErpInvStandIn), the QR tracing platform (X2, QrTraceStandIn) and a
    /// serial rule's parsing API (S4, SerialParseApiStandIn), whose addresses are data the tests point at the host.
    /// </summary>
    [Collection("host")]
    public class CoreSystemsJobTests
    {
        private readonly HostFixture host;

        public CoreSystemsJobTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// InvCompareAppService.PullERPInv asks the ERP of the compare setting for its stock (the setting's request
        /// parameters, at its URL) and saves one ERP stock row for each line the ERP answers: one a SKU asked for.
        /// </summary>
        [Fact]
        public async Task N7_erp_stock_pull_saves_the_lines_the_erp_answers()
        {
            var skus = Enumerable.Range(1, 3).Select(_ => Key("S")).ToArray();
            await Post(host.Client, "InvCompareAppService/CreateCompareSet", new
            {
                ERP_REQUEST_URL = new Uri(host.Client.BaseAddress, "/ERP/inventory").ToString(),
                ERP_REQUEST_PARAMETER = "WH=" + Warehouse + "&SKU_ID=" + string.Join(",", skus),
                ERP_FIELD_MAPPING = JsonConvert.SerializeObject(new { SKU_ID = "SKU_ID", ERP_INV_QTY = "ERP_INV_QTY" }),
                ERP_GROUP_FIELD = "SKU_ID",
                WMS_GROUP_FIELD = "SKU_ID"
            });

            await Post(host.Client, "InvCompareAppService/PullERPInv", new { });

            Assert.All(skus, sku => Assert.Equal(1, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM erp_inv_compare_erp_inv WHERE SKU_ID = @sku", new { sku }))));
            // The compare the pull opens waits to be run (InvCompareStatus.未比对).
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT STATUS FROM erp_inv_compare")));
        }

        /// <summary>
        /// InvInfoService.SaveInvMoveInfo on a move to another warehouse (DEST_WH_GID) looks each line's target location up
        /// in that warehouse's WMS (WMS/GetLocationList): a location it knows is saved in its stored spelling, one it
        /// doesn't know is refused as missing in the destination warehouse.
        /// </summary>
        [Fact]
        public async Task N2_inter_warehouse_move_lines_take_their_target_location_from_the_destination_wms()
        {
            var goods = NewGoods();
            var lpn = Key("LPN");
            var lot = NewStock(goods, 10, lpn);
            var moveId = Key("MV");
            Exec("INSERT INTO inv_move (MOVE_ID, OWNER_ID, SKU_OWNER_ID, MOVE_STATUS_SC, DEST_WH_GID, WH_ID) VALUES (@moveId, @o, @o, 10, @wh, @wh)", new { moveId, o = goods.Owner, wh = Warehouse });
            var missing = Key("NX");
            object Line(string toLoc) => new { MOVE_ID = moveId, OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = goods.Sku, PACK_ID = goods.Pack, LOC = goods.Loc, LPN_ID = lpn, CASE_ID = "*", LOT = lot, MOVE_QTY = 2, TO_LOC = toLoc };

            var results = (JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/SaveInvMoveInfo",
                new { operation = "New", invMoveDetailList = new[] { Line(goods.Dock.ToLowerInvariant()), Line(missing) }, allocation = "N" });

            Assert.Equal(goods.Dock, Assert.Single(Rows("SELECT TO_LOC FROM inv_move_detail WHERE MOVE_ID = @moveId", new { moveId }))["TO_LOC"]);
            var refused = Assert.Single(results, r => (string)r["IS_OK"] == "N");
            Assert.Contains("DEST_WH_GID", (string)refused["ERROR_MSG"]);
            Assert.Contains(missing, (string)refused["ERROR_MSG"]);
        }

        /// <summary>
        /// InboundInfoService.SaveImportReceiptSerialDetailHistory on a transfer receipt (FROM_WH_ID) whose serial rule
        /// checks transfers asks the source warehouse's WMS for the shipping order the receipt names
        /// (WMS/GetShippingOrderListByQuery) and for the serials' shipping history (WMS/GetShippingSerialDetailHistory):
        /// a serial that warehouse shipped passes the check, one it didn't ship is refused (BaseInfoService_000046).
        /// </summary>
        [Fact]
        public async Task I9_transfer_receipt_serials_are_checked_against_the_source_wms_shipping_history()
        {
            var goods = NewGoods();
            var rule = Key("SR");
            var shippingOrder = Key("SO");
            Exec("INSERT INTO serial_rule (SERIAL_RULE_ID, SERIAL_RULE_NAME, SERIAL_BUSINESS, WH_ID) VALUES (@rule, @rule, '10', @wh)", new { rule, wh = Warehouse });
            Exec("INSERT INTO serial_rule_detail (SERIAL_RULE_ID, LINE_ID, IS_ACTIVE, IS_PARSED) VALUES (@rule, 1, 'Y', 'N')", new { rule });
            Exec("INSERT INTO serial_rule_receipt_type (RULE_ID, LINE_ID, RECEIPT_TYPE_SC, IS_RECEIVING_CHECK, IS_TRANSFER_CHECK, TRANSFER_RECEIPT_FIELD, TRANSFER_SHIPPING_FIELD, WH_ID) VALUES (@rule, 1, 'PO', 'Y', 'Y', 'EXTERNAL_RECEIPT_ID2', 'SHIPPING_ORDER_ID', @wh)", new { rule, wh = Warehouse });
            Exec("INSERT INTO sku_rule (OWNER_ID, SKU_ID, IS_SERIAL, SERIAL_RULE_ID, PALLET_QTY, SALE_PRICE, SHELF_LIFE_DAYS, WH_ID) VALUES (@o, @s, 'Y', @rule, 0, 0, 0, @wh)", new { o = goods.Owner, s = goods.Sku, rule, wh = Warehouse });
            Exec("INSERT INTO shipping_order (SHIPPING_ORDER_ID, OWNER_ID, SKU_OWNER_ID, ORDER_STATUS_SC, PRODUCT_LINEID_TICKET_SEQ_NO, STOCKUP_STATUS_SC, TOTAL_ALLOCATED_QTY,"
                 + " TOTAL_GROSS_WGT, TOTAL_PICKED_QTY, TOTAL_REVIEWED_QTY, TOTAL_SHIPPED_QTY, TOTAL_STOCKUP_QTY, WH_ID) VALUES (@so, @o, @o, 10, 0, 0, 0, 0, 0, 0, 0, 0, @wh)", new { so = shippingOrder, o = goods.Owner, wh = Warehouse });
            var shipped = Key("SN");
            Exec("INSERT INTO shipping_serial_detail_history (SDH_GUID, SERIAL_GUID, SERIAL_NO, SHIPPING_ORDER_ID, OWNER_ID, SKU_ID, WH_ID) VALUES (@id, @id, @sn, @so, @o, @s, @wh)",
                new { id = Guid.NewGuid().ToString("N"), sn = shipped, so = shippingOrder, o = goods.Owner, s = goods.Sku, wh = Warehouse });

            async Task<string> Import(string serial)
            {
                var receipt = NewReceipt(goods, status: 20, palletized: false);
                Exec("UPDATE receipt SET FROM_WH_ID = @wh, EXTERNAL_RECEIPT_ID2 = @so WHERE RECEIPT_ID = @r", new { wh = Warehouse, so = shippingOrder, r = receipt });
                Exec("UPDATE receipt_detail SET ORIGINAL_LINE_ID = LINE_ID, ORIGINAL_QTY = EXPECTED_QTY WHERE RECEIPT_ID = @r", new { r = receipt });
                Exec("INSERT INTO receipt_serial_detail (RECEIPT_ID, RECEIPT_LINE_ID, SERIAL_NO, OWNER_ID, SKU_ID, WH_ID, SERIAL_GUID) VALUES (@r, 1, @serial, @o, @s, @wh, UUID())", new { r = receipt, serial, o = goods.Owner, s = goods.Sku, wh = Warehouse });
                var errors = await Post(host.Client, "SCM.WMS7.Service.InboundInfoService/SaveImportReceiptSerialDetailHistory",
                    new { objectList = new[] { new { RECEIPT_ID = receipt, OWNER_ID = goods.Owner, SKU_ID = goods.Sku, SERIAL_NO = serial, PACK_QTY = 1 } } });
                // Each error comes as [row, message].
                return string.Join(" | ", ((JArray)errors).Select(e => (string)e[1]));
            }

            Assert.DoesNotContain("BaseInfoService_00004", await Import(shipped));
            Assert.Contains("BaseInfoService_000046", await Import(Key("SN")));
        }

        /// <summary>
        /// BaseInfoService.SyncPoQrDataAndSerialHistory posts the warehouse's unsynced QR codes (sku_tc_qr, FLAG N) of the
        /// owners asked for to the tracing platform at the job's Url, and marks those the platform took as synced (FLAG Y).
        /// </summary>
        [Fact]
        public async Task X2_qr_status_sync_marks_the_codes_the_tracing_platform_took()
        {
            var owner = Key("O");
            var qr = Key("QR");
            Exec("INSERT INTO sku_tc_qr (SKU_ID, LINE_ID, QR_NUMBER, OWNER_ID, STATE, FLAG) VALUES (@s, 1, @qr, @owner, 'V', 'N')", new { s = Key("S"), qr, owner });
            // The job's warehouse and QR database: this warehouse, as the host reads it (its settings and the environment's database).
            var settings = new Microsoft.Extensions.Configuration.ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json").AddEnvironmentVariables().Build();
            var warehouse = new JObject(settings.GetSection("Suite:Warehouses:0").GetChildren().Select(c => new JProperty(c.Key, c.Value)));

            await Post(host.Client, "SCM.WMS7.Service.BaseInfoService/SyncPoQrDataAndSerialHistory", new
            {
                IS_NEW = "N",
                MaxCount = 100,
                OwnerIds = owner,
                Token = Key("T"),
                Url = new Uri(host.Client.BaseAddress, "/QrTrace/sync").ToString(),
                WareHouse = warehouse,
                QRHouse = warehouse
            });

            Assert.Equal("Y", Scalar("SELECT FLAG FROM sku_tc_qr WHERE QR_NUMBER = @qr", new { qr }));
        }

        /// <summary>
        /// BaseInfoService.GetSerialByBarcode with a serial rule whose line parses through a customer's web API
        /// (PROCESS_LOGIC_SC CustomizedAPI, API_ADDRESS) gives the serials that API read out of the scan.
        /// </summary>
        [Fact]
        public async Task S4_a_scan_is_parsed_into_the_serials_the_rule_api_answers()
        {
            var goods = NewGoods();
            var rule = Key("SR");
            var api = new Uri(host.Client.BaseAddress, "/SerialParse/analysis").ToString();
            Exec("INSERT INTO serial_rule (SERIAL_RULE_ID, SERIAL_RULE_NAME, SERIAL_BUSINESS, WH_ID) VALUES (@rule, @rule, '10', @wh)", new { rule, wh = Warehouse });
            Exec("INSERT INTO serial_rule_detail (SERIAL_RULE_ID, LINE_ID, IS_ACTIVE, IS_PARSED, PROCESS_LOGIC_SC, API_ADDRESS) VALUES (@rule, 1, 'Y', 'Y', 'CustomizedAPI', @api)", new { rule, api });
            Exec("INSERT INTO sku_rule (OWNER_ID, SKU_ID, IS_SERIAL, SERIAL_RULE_ID, PALLET_QTY, SALE_PRICE, SHELF_LIFE_DAYS, WH_ID) VALUES (@o, @s, 'Y', @rule, 0, 0, 0, @wh)", new { o = goods.Owner, s = goods.Sku, rule, wh = Warehouse });
            var (first, second) = (Key("SN"), Key("SN"));

            var parsed = await host.Client.GetAsync($"/api/SCM.WMS7.Service.BaseInfoService/GetSerialByBarcode?ownerId={goods.Owner}&skuId={goods.Sku}&barcode={first},{second}");
            var serials = JObject.Parse(await parsed.Content.ReadAsStringAsync())["SERIAL_NO_LIST"];

            Assert.Equal(new[] { first, second }, serials.Select(s => (string)s));
        }

        /// <summary>
        /// BaseInfoService.GetSerialByBarcode with the owner's serial rule whose checked line parses through a stored
        /// procedure (CustomizedProc, given a length under SYS-Sony-10005) and lists two lengths gives the serial the
        /// procedure cut at the first of them.
        /// </summary>
        [Fact]
        public async Task S4_a_scan_is_cut_by_the_rule_procedure_at_the_first_of_its_line_lengths()
        {
            var goods = NewGoods();
            var (rule, function) = (Key("SR"), Key("FN"));
            Exec("CREATE OR REPLACE PROCEDURE serial_cut(IN scan VARCHAR(200), IN len DECIMAL(10,0)) SELECT LEFT(scan, len)");
            Exec("INSERT INTO sys_setting (SYS_SETTING_ID, IS_AUTHORIZE_ROLE, VALUE) VALUES ('SYS-Sony-10005', 'N', 'Y') ON DUPLICATE KEY UPDATE VALUE = 'Y'");
            Exec("INSERT INTO customized_function (FUNCTION_CODE, CALL_NAME, CALL_TABLE, IS_ACTIVE) VALUES (@function, 'serial_cut', 'SERIAL_RULE', 'Y')", new { function });
            Exec("INSERT INTO serial_rule (SERIAL_RULE_ID, SERIAL_RULE_NAME, SERIAL_BUSINESS, WH_ID) VALUES (@rule, @rule, '10', @wh)", new { rule, wh = Warehouse });
            Exec("INSERT INTO serial_rule_detail (SERIAL_RULE_ID, LINE_ID, IS_ACTIVE, IS_PARSED, IS_CHECK, PROCESS_LOGIC_SC, RULE_CALL_NAME, SERIAL_LENGTH) VALUES (@rule, 1, 'Y', 'Y', 'Y', 'CustomizedProc', @function, '10,12')", new { rule, function });
            Exec("UPDATE owner SET SERIAL_RULE_ID = @rule WHERE OWNER_ID = @o", new { rule, o = goods.Owner });
            var scan = Key("SN") + "XYZ";

            var parsed = await host.Client.GetAsync($"/api/SCM.WMS7.Service.BaseInfoService/GetSerialByBarcode?ownerId={goods.Owner}&skuId={goods.Sku}&barcode={scan}");

            Assert.Equal(new[] { scan.Substring(0, 10) }, JObject.Parse(await parsed.Content.ReadAsStringAsync())["SERIAL_NO_LIST"].Select(s => (string)s));
        }
    }
}
