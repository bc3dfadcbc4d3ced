using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Shared data of the inbound and inventory job tests, with run-unique keys: an owner with its receipt
    /// flow for type PO, a pack, a SKU (with its lot template) and a location (the master data a receipt or a stock line needs),
    /// receipts with one line, and stock on a location. Rows go in by parameterized SQL where no served
    /// service creates them in one call; the tests read the jobs' effects back the same way.
    /// </summary>
    public static class InboundData
    {
        public const string Warehouse = "T1.W1";

        private static readonly string ConnectionString = Environment.GetEnvironmentVariable("ConnectionStrings__scmwms") ?? "Server=127.0.0.1;Port=3306;Database=scmwms;User=scmwms;Password=scmwms;";

        /// <summary>The steps of the PO receipt flow, in order.</summary>
        private static readonly (int step, string name)[] Flow = { (10, "New"), (20, "Arrival"), (30, "Palletized"), (40, "Receiving"), (60, "Putaway"), (150, "Closed") };

        /// <summary>
        /// An owner with a PO receipt flow (new, arrival, palletizing, receiving, putaway, closed) and a palletizing
        /// rule (one LPN per full pallet), its pack (each 1, pallet 2), SKU and a location.
        /// </summary>
        public class Goods
        {
            public string Owner;
            public string Sku;
            /// <summary>The second SKU of goods made by NewGoodsOfTwo (same owner and pack).</summary>
            public string Sku2;
            public string Pack;
            public string Loc;
            /// <summary>The owner's receiving location (IN_LOC), where received goods wait for putaway.</summary>
            public string Dock;
        }

        public static string Key(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
        }

        public static Goods NewGoods(string ownerPrefix = "O")
        {
            var key = Key("");
            var goods = new Goods { Owner = ownerPrefix + key, Sku = "S" + key, Pack = "P" + key, Loc = "L" + key, Dock = "D" + key };
            var flow = "G" + key;
            Exec("INSERT INTO palletized_rule (PALLETIZED_RULE_ID, PALLETIZED_MODE_SC, PALLETIZED_FIELD_SC, IS_HANDLE_MANTISSA) VALUES (@r, 'Pallet', 'LPN_ID', 'Y')", new { r = "PR" + key });
            Exec("INSERT INTO owner (OWNER_ID, OWNER_NAME, SKU_OWNER_ID, PALLETIZED_RULE_ID, IN_LOC, WH_ID, IS_ACTIVE) VALUES (@o, @o, @o, @r, @d, @wh, 'Y')", new { o = goods.Owner, r = "PR" + key, d = goods.Dock, wh = Warehouse });
            Exec("INSERT INTO pack (PACK_ID, PACK_NAME, WH_ID, IS_ACTIVE) VALUES (@p, @p, @wh, 'Y')", new { p = goods.Pack, wh = Warehouse });
            Exec("INSERT INTO pack_detail (PACK_ID, PACK_LEVEL, PACK_QTY, QTY, UOM_RATE, UOM_ID) VALUES (@p, '1', 1, 1, 1, 'EA'), (@p, '4', 2, 2, 2, 'PL')", new { p = goods.Pack });
            Exec("INSERT INTO lot_template (LOT_TEMPLATE_ID) VALUES (@t)", new { t = "LT" + key });
            Exec("INSERT INTO lot_template_detail (LOT_TEMPLATE_ID, LOT_ATTR_FIELD, LOT_ATTR_NO, LOT_ATTR_SEQNO, LOT_ATTR_MANDATORY_KEY, LOT_ATTR_MANDATORY_IN, IS_ACTIVE) VALUES (@t, 'LOT_ATTR01', '01', 1, 'Y', 'N', 'Y')", new { t = "LT" + key });
            Exec("INSERT INTO sku (OWNER_ID, SKU_ID, SKU_NAME, PACK_ID, LOT_TEMPLATE_ID, WH_ID, IS_ACTIVE, GROSS_WEIGHT, NET_WEIGHT, SKU_UDF3, SKU_UDF9, STD_GROSS_WGT, STD_NET_WGT, TARE_WGT, TARE_WGT_UOM)"
                 + " VALUES (@o, @s, @s, @p, @t, @wh, 'Y', 0, 0, 0, 0, 0, 0, 0, 0)", new { o = goods.Owner, s = goods.Sku, p = goods.Pack, t = "LT" + key, wh = Warehouse });
            foreach (var loc in new[] { goods.Loc, goods.Dock })
                Exec("INSERT INTO location (LOC, LOC_NAME, IS_ACTIVE, STATUS, IS_MIXSKU, IS_MIXLOT, VOLUME, Y_COORD) VALUES (@l, @l, 'Y', 'OK', 'Y', 'Y', 0, 0)", new { l = loc });
            Exec("INSERT INTO owner_rp_setting (ORPS_GUID, OWNER_ID, RECEIPT_TYPE_SC, IS_ACTIVE, IS_MANUL, IS_PO, IS_OMS, IS_EDI, IS_IMPORT, IS_ARRIVAL, IS_PUTAWAY, IS_QC, IS_PREQC, IS_PTQC, IS_PALLETIZED, WH_ID, EXECUTE_SEQ_NO)"
                 + " VALUES (@g, @o, 'PO', 'Y', 'Y', 'Y', 'Y', 'Y', 'Y', 'Y', 'Y', 'N', 'N', 'N', 'N', @wh, 1)", new { g = flow, o = goods.Owner, wh = Warehouse });
            var seq = 10;
            foreach (var (step, _) in Flow)
            {
                Exec("INSERT INTO owner_rp_setting_list (GUID, ORPS_GUID, EXECUTE_STEP_SC, SEQ_NO, WH_ID) VALUES (@id, @g, @step, @seq, @wh)",
                    new { id = flow + "-" + step, g = flow, step, seq, wh = Warehouse });
                seq += 10;
            }
            return goods;
        }

        /// <summary>
        /// Goods of two SKUs (Sku and Sku2, one pack) for receipts created through the host: each SKU with its SKU rule
        /// (no QC, serials or shelf life), the lot template's attribute not shown on screens, the owner's PO flow with
        /// palletizing (or, unpalletized, without its palletizing step), and the number rules of receipts and receiving.
        /// </summary>
        public static Goods NewGoodsOfTwo(bool palletized = true)
        {
            var goods = NewGoods();
            goods.Sku2 = "T" + goods.Sku.Substring(1);
            Exec("INSERT INTO sku (OWNER_ID, SKU_ID, SKU_NAME, PACK_ID, LOT_TEMPLATE_ID, WH_ID, IS_ACTIVE, GROSS_WEIGHT, NET_WEIGHT, SKU_UDF3, SKU_UDF9, STD_GROSS_WGT, STD_NET_WGT, TARE_WGT, TARE_WGT_UOM)"
                 + " SELECT OWNER_ID, @s2, @s2, PACK_ID, LOT_TEMPLATE_ID, WH_ID, IS_ACTIVE, 0, 0, 0, 0, 0, 0, 0, 0 FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s", new { o = goods.Owner, s = goods.Sku, s2 = goods.Sku2 });
            Exec("INSERT INTO sku_rule (OWNER_ID, SKU_ID, IS_TRACK_VENDOR, IS_QC, IS_SERIAL, IS_SHELF_LIFE, WH_ID) VALUES (@o, @s, 'N', 'N', 'N', 'N', @wh), (@o, @s2, 'N', 'N', 'N', 'N', @wh)",
                new { o = goods.Owner, s = goods.Sku, s2 = goods.Sku2, wh = Warehouse });
            Exec("UPDATE lot_template_detail SET LOT_ATTR_WEB_VISIBLE = 'N' WHERE LOT_TEMPLATE_ID = (SELECT LOT_TEMPLATE_ID FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s)", new { o = goods.Owner, s = goods.Sku });
            Exec(palletized ? "UPDATE owner_rp_setting SET IS_PALLETIZED = 'Y' WHERE OWNER_ID = @o"
                : "DELETE l FROM owner_rp_setting_list l JOIN owner_rp_setting s ON s.ORPS_GUID = l.ORPS_GUID WHERE s.OWNER_ID = @o AND l.EXECUTE_STEP_SC = 30", new { o = goods.Owner });
            ReceivingRules();
            NumberRule("RECEIPT", "RE");
            return goods;
        }

        /// <summary>
        /// A manual PO receipt created through the host (ReceiptAppService), in eaches: the lines given, else a line of 4 of
        /// Sku and one of 3 of Sku2.
        /// </summary>
        public static async Task<string> CreateReceipt(HttpClient client, Goods goods, params (string sku, decimal qty)[] lines)
        {
            lines = lines.Length > 0 ? lines : new[] { (goods.Sku, 4m), (goods.Sku2, 3m) };
            var created = Assert.Single((JArray)await Post(client, "ReceiptAppService/CreateReceiptAsPossible", new
            {
                editDTOs = new[]
                {
                    new
                    {
                        OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual",
                        ReceiptDetailList = lines.Select(l => new { SKU_ID = l.sku, EXPECTED_QTY = l.qty, UOM_ID = "EA" })
                    }
                }
            }));
            Assert.True((string)created["IS_OK"] == "Y", (string)created["ERROR_MSG"]);
            return (string)created["DATA_ID"];
        }

        /// <summary>
        /// A receipt of the goods created and arrived (or the arrived receiptId), palletized (a pallet holds 2: 2+2 of Sku,
        /// 2+1 of Sku2) and received onto the owner's receiving location through the host, as the steps up to putaway leave it.
        /// </summary>
        public static async Task<string> ReceiveOnPallets(HttpClient client, Goods goods, string receiptId = null)
        {
            receiptId ??= await Arrived(client, goods);
            foreach (var step in new[] { "ReceiptPalletizedAppService/AutoPalletizedAsPossible", "ReceiptReceivingAppService/AutoReceivingAsPossible" })
                Assert.All((JArray)await Post(client, step, new { receiptId }), r => Assert.True((string)r["IS_OK"] == "Y", step + ": " + (string)r["ERROR_MSG"]));
            return receiptId;
        }

        /// <summary>
        /// Stock of the goods put on their location by the inbound jobs: a receipt of the lines given, arrived, palletized,
        /// received, put away by the goods' putaway rule (PutawayRule, for each SKU of the lines) and confirmed.
        /// </summary>
        public static async Task PutAwayStock(HttpClient client, Goods goods, params (string sku, decimal qty)[] lines)
        {
            var receiptId = await ReceiveOnPallets(client, goods, await Arrived(client, goods, lines));
            foreach (var step in new[] { "ReceiptPutawayAppService/AutoPutawayAsPossible", "ReceiptPutawayAppService/AutoConfirmAsPossible" })
                Assert.All((JArray)await Post(client, step, new { receiptId }), r => Assert.True((string)r["IS_OK"] == "Y", step + ": " + (string)r["ERROR_MSG"]));
        }

        /// <summary>A receipt created (CreateReceipt, with the lines given) and arrived through the host.</summary>
        public static async Task<string> Arrived(HttpClient client, Goods goods, params (string sku, decimal qty)[] lines)
        {
            var receiptId = await CreateReceipt(client, goods, lines);
            await Post(client, "ArrivalService/BatchExecute", new { datas = new[] { new { RECEIPT_ID = receiptId } } });
            return receiptId;
        }

        /// <summary>
        /// A putaway rule for the goods' SKUs (sku_rule): one line that sends goods to the goods' location
        /// (TO_LOC), under a configured-rule strategy (PROCESS_LOGIC_SC ConfigureRule) whose query lists the locations that pass the line.
        /// </summary>
        public static void PutawayRule(Goods goods, params string[] moreSkus)
        {
            var rule = "PU" + goods.Sku;
            Exec("INSERT INTO putaway_strategy (PUTAWAY_STRATEGY_ID, IS_ACTIVE, BUSINESS_TYPE, PROCESS_LOGIC_SC, STRATEGY_SQL, RULE_PARAMETER, WH_ID) VALUES (@rule, 'Y', 'Putaway', 'ConfigureRule', 'SELECT LOCATION.LOC FROM LOCATION WHERE 1 = 1 @RULE', '@RULE', @wh)", new { rule, wh = Warehouse });
            Exec("INSERT INTO putaway_rule (PUTAWAY_RULE_ID, IS_ACTIVE, WH_ID) VALUES (@rule, 'Y', @wh)", new { rule, wh = Warehouse });
            Exec("INSERT INTO putaway_rule_detail (PUTAWAY_RULE_ID, LINE_ID, SEQ_NO, IS_ACTIVE, PUTAWAY_STRATEGY_ID, TO_LOC, LOC_GROUP_MODE, WH_ID) VALUES (@rule, 1, 1, 'Y', @rule, @loc, 'NoneLocGroup', @wh)", new { rule, loc = goods.Loc, wh = Warehouse });
            foreach (var sku in new[] { goods.Sku, goods.Sku2 }.Concat(moreSkus).Where(n => n != null))
                Exec("INSERT INTO sku_rule (OWNER_ID, SKU_ID, PUTAWAY_RULE_ID, IS_TRACK_VENDOR, IS_QC, IS_SERIAL, IS_SHELF_LIFE, WH_ID) VALUES (@o, @s, @rule, 'N', 'N', 'N', 'N', @wh) ON DUPLICATE KEY UPDATE PUTAWAY_RULE_ID = @rule",
                    new { o = goods.Owner, s = sku, rule, wh = Warehouse });
        }

        /// <summary>
        /// The owner's SO flow (new, allocated, picked, shipped, closed, cancelled) with a one-line allocation rule for its
        /// SKUs, the order status and step codes and the picks' number rule, for orders created through ShippingOrderService.CreateOrder.
        /// </summary>
        public static async Task SalesOrderFlow(HttpClient client, Goods goods)
        {
            Exec("INSERT INTO allocate_rule (ALLOCATE_RULE_ID, IS_ACTIVE) VALUES (@o, 'Y'); INSERT INTO allocate_rule_detail (ALLOCATE_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE) VALUES (@o, 1, 1, 'Y');"
                 + "UPDATE sku_rule SET ALLOCATE_RULE_ID = @o WHERE OWNER_ID = @o;"
                 + "INSERT INTO owner_op_setting (OOPS_GUID, OWNER_ID, ORDER_TYPE_SC, IS_ACTIVE, IS_MANUL, WH_ID, IS_REVIEW, IS_LOADING, IS_WAVE, IS_STOCKUP, IS_HANDOVER, IS_WEIGHT) VALUES (@o, @o, 'SO', 'Y', 'Y', @wh, 'N', 'N', 'N', 'N', 'N', 'N')",
                new { o = goods.Owner, wh = Warehouse });
            foreach (var (step, seq) in new[] { (10, 10), (20, 20), (30, 30), (60, 40), (150, 50), (160, 60) })
                Exec("INSERT INTO owner_op_setting_list (GUID, OOPS_GUID, EXECUTE_STEP_SC, SEQ_NO, WH_ID) VALUES (@id, @o, @step, @seq, @wh)", new { id = goods.Owner + "-" + step, o = goods.Owner, step, seq, wh = Warehouse });
            foreach (var type in new[] { "OrderStatus", "ExecuteOpStep" })
                await SysCodes(client, type, 10, 20, 30, 60, 150, 160);
            NumberRule("SHIPPING_PICK_DETAIL", "PK");
        }

        /// <summary>A manual PO receipt in the given status with one line of the goods' SKU; without palletizing, its flow has no palletizing step.</summary>
        public static string NewReceipt(Goods goods, int status = 10, decimal expected = 5, decimal received = 0, bool palletized = true)
        {
            var receiptId = Key("R");
            var flow = palletized ? Flow : Flow.Where(f => f.step != 30).ToArray();
            Exec("INSERT INTO receipt (RECEIPT_ID, OWNER_ID, SKU_OWNER_ID, WH_ID, RECEIPT_TYPE_SC, RECEIPT_FROM_SC, RECEIPT_STATUS_SC, PT_STATUS_SC, LOC_APPOINMENT_STATUS_SC, ERP_ORDER, SKU_COUNT, TOTAL_EXPECTED_QTY, IS_ACTIVE, CREATED_DATE)"
                 + " VALUES (@r, @o, @o, @wh, 'PO', 'FromManual', @st, 10, 0, 0, 1, @q, 'Y', NOW())", new { r = receiptId, o = goods.Owner, wh = Warehouse, st = status, q = expected });
            Exec("INSERT INTO receipt_detail (RECEIPT_ID, LINE_ID, RECEIPT_LINE_ID, ID, OWNER_ID, SKU_OWNER_ID, SKU_ID, PACK_ID, EXPECTED_QTY, ARRIVED_QTY, PALLETIZED_QTY, RECEIVED_QTY, REJECTED_QTY, RECEIPT_STATUS_SC, RECEIPT_TYPE_SC, DISTRIBUTE_STATUS_SC, HEIGHT, LENGTH, WIDTH, VOLUME, PREQC_QTY, QTY_RECEIVING, UNIT_PRICE, WH_ID)"
                 + " VALUES (@r, 1, 1, @id, @o, @o, @s, @p, @q, IF(@st >= 20, @q, 0), 0, @rq, 0, @st, 'PO', 10, 0, 0, 0, 0, 0, 0, 0, @wh)",
                new { r = receiptId, id = Guid.NewGuid().ToString("N"), o = goods.Owner, s = goods.Sku, p = goods.Pack, q = expected, rq = received, st = status, wh = Warehouse });
            // The receipt's copy of the owner's flow: the steps up to its status are complete (a part received
            // receipt has its receiving step still open).
            var current = Array.FindIndex(flow, f => f.step == (status == 35 ? 40 : status)) - (status == 35 ? 1 : 0);
            var flowText = JsonConvert.SerializeObject(flow.Skip(1).Take(flow.Length - 2).Select((f, i) => new { STEP = f.step, STEP_NAME = f.name, SEQ_NO = (i + 2) * 10, STATUS = i + 1 <= current ? 30 : 10 }));
            Exec("INSERT INTO receipt_process (RECEIPT_ID, LAST_STATUS, RECEIPT_OPERATION_FLOW, WH_ID, IS_RECEIPT_ARRIVAL, IS_RECEIPT_PUTAWAY, IS_RECEIPT_PALLETIZED) VALUES (@r, @st, @flowText, @wh, 'Y', 'Y', @pl)",
                new { r = receiptId, st = status, flowText, wh = Warehouse, pl = palletized ? "Y" : "N" });
            for (var i = 0; i < flow.Length; i++)
                Exec("INSERT INTO receipt_process_list (GUID, RECEIPT_ID, EXECUTE_RPSTEP_SC, EXECUTE_RPSTEP_DESCR, SEQ_NO, PROCESS_STATUS, WH_ID) VALUES (@id, @r, @step, @name, @seq, @ps, @wh)",
                    new { id = receiptId + "-" + flow[i].step, r = receiptId, flow[i].step, flow[i].name, seq = (i + 1) * 10, ps = i <= current ? 30 : 10, wh = Warehouse });
            return receiptId;
        }

        /// <summary>Stock of the goods' SKU on its location: a lot (key lot "K" + lot), its attributes (the numeric ones 0, as received stock has them) and one lot/location/LPN line of qty, status OK.</summary>
        public static string NewStock(Goods goods, decimal qty, string lpn)
        {
            var lot = Key("LOT");
            Exec("INSERT INTO lot_attribute (LOT, KEY_LOT, OWNER_ID, SKU_OWNER_ID, SKU_ID, PACK_ID, LOT_ATTR28, LOT_ATTR29, LOT_ATTR30, CREATED_DATE) VALUES (@lot, @key, @o, @o, @s, @p, 0, 0, 0, NOW())",
                new { lot, key = "K" + lot, o = goods.Owner, s = goods.Sku, p = goods.Pack });
            Exec("INSERT INTO inv_lot (LOT, OWNER_ID, SKU_ID, INV_QTY, ALLOCATED_QTY, HOLD_QTY, PICKED_QTY, TAKEUP_QTY, UNIT_PRICE, VOLUME) VALUES (@lot, @o, @s, @q, 0, 0, 0, 0, 0, 0)",
                new { lot, o = goods.Owner, s = goods.Sku, q = qty });
            Exec("INSERT INTO inv_lot_loc_lpn_case (LOT, KEY_LOT, LOC, LPN_ID, CASE_ID, OWNER_ID, SKU_OWNER_ID, SKU_ID, INV_QTY, ALLOCATED_QTY, HOLD_QTY, PICKED_QTY, PUTAWAY_QTY, STOCKUP_QTY, TAKEUP_QTY, BATCH, STATUS, LOT_ATTR28, LOT_ATTR29, LOT_ATTR30, WH_ID, CREATED_DATE)"
                 + " VALUES (@lot, @key, @l, @lpn, '*', @o, @o, @s, @q, 0, 0, 0, 0, 0, 0, 0, 'OK', 0, 0, 0, @wh, NOW())",
                new { lot, key = "K" + lot, l = goods.Loc, lpn, o = goods.Owner, s = goods.Sku, q = qty, wh = Warehouse });
            return lot;
        }

        /// <summary>The number rules receiving takes its lots, pallets and stock transactions from (kept if they exist).</summary>
        public static void ReceivingRules()
        {
            NumberRule("INV_TRANS", "TR");
            NumberRule("LOT_KEY_ATTRIBUTE", "KL");
            NumberRule("LOT_ATTRIBUTE", "LT");
            NumberRule("RECEIPT_DETAIL_LPN", "RL");
            NumberRule("LPN_ID", "LP");
        }

        /// <summary>A number rule for the key (a table's order ids): prefix plus an 8-digit counter, kept if one exists.</summary>
        public static void NumberRule(string keyName, string prefix)
        {
            Exec("INSERT IGNORE INTO next_number_gen (KEY_NAME, ALPHA_PREFIX, ALPHA_SUFFIX, IS_GUID, IS_REF_TO_TABLE, IS_DATE_BASED, IS_RESET_MONTH, IS_RESET_YEAR, LEADING_ZEROS, IS_INCREASE_LENGTH, NEXT_NUMBER, START_NUMBER, TOTAL_LENGTH, BUFFER_SIZE, WH_ID)"
                 + " VALUES (@k, @p, '', 'N', 'N', 'N', 'N', 'N', 'Y', 'Y', 0, 0, @len, 1, @wh)", new { k = keyName, p = prefix, len = 8, wh = Warehouse });
        }

        /// <summary>
        /// System codes of a type through SysCodeService.SaveSysCodeDetail, which also drops the cached code
        /// tables (status steps read them through that cache), kept if they exist; each code is its own SEQ_NO, as the
        /// status steps run in SEQ_NO order.
        /// </summary>
        public static async Task SysCodes(HttpClient client, string type, params int[] codes)
        {
            foreach (var code in codes)
                await Post(client, "SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = type, SYS_CODE = code.ToString(), SEQ_NO = code, IS_ACTIVE = "Y" });
        }

        public static int Exec(string sql, object args = null)
        {
            using var connection = Open();
            using var command = Command(connection, sql, args);
            return command.ExecuteNonQuery();
        }

        public static object Scalar(string sql, object args = null)
        {
            using var connection = Open();
            using var command = Command(connection, sql, args);
            var value = command.ExecuteScalar();
            return value == DBNull.Value ? null : value;
        }

        public static List<Dictionary<string, object>> Rows(string sql, object args = null)
        {
            using var connection = Open();
            using var command = Command(connection, sql, args);
            using var reader = command.ExecuteReader();
            var rows = new List<Dictionary<string, object>>();
            while (reader.Read())
            {
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>Posts a JSON body to /api/{service}/{method} and returns the parsed answer; asserts success.</summary>
        public static async Task<JToken> Post(HttpClient client, string path, object body)
        {
            var (ok, text) = await TryPost(client, path, body);
            Assert.True(ok, path + ": " + text);
            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }

        /// <summary>Posts and returns whether it succeeded, with the answer's text (an error's message on a 500).</summary>
        public static async Task<(bool ok, string text)> TryPost(HttpClient client, string path, object body)
        {
            var response = await client.PostAsync("/api/" + path,
                new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            return (response.IsSuccessStatusCode, text);
        }

        private static MySqlConnection Open()
        {
            var connection = new MySqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        private static MySqlCommand Command(MySqlConnection connection, string sql, object args)
        {
            var command = new MySqlCommand(sql, connection);
            if (args != null)
                foreach (var property in args.GetType().GetProperties())
                    command.Parameters.AddWithValue("@" + property.Name, property.GetValue(args) ?? DBNull.Value);
            return command;
        }
    }
}
