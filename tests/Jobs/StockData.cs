using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using static SCM.WMS7.Tests.Jobs.InboundData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Shared data of the stock job tests: goods with stock on one LPN of their location (through
    /// InboundData), the number rules the stock jobs take their ids from, orders on that stock by
    /// parameterized SQL, and the quantities of a stock line and of its lot as the jobs leave them.
    /// </summary>
    public static class StockData
    {
        /// <summary>Goods (owner, SKU, pack, location) with qty on a new LPN: lot and LPN returned.</summary>
        public static (InboundData.Goods goods, string lot, string lpn) NewStockLine(decimal qty)
        {
            NumberRule("INV_TRANS", "TR");
            NumberRule("INV_HOLD", "HD");
            var goods = NewGoods();
            var lpn = Key("LPN");
            return (goods, NewStock(goods, qty, lpn), lpn);
        }

        /// <summary>
        /// Stock of an outbound owner's SKU (OutboundData): qty on a new location and LPN, and the number rule of the
        /// pick lines an allocation of it makes (SHIPPING_PICK_DETAIL); location, lot and LPN returned.
        /// </summary>
        public static (string loc, string lot, string lpn) StockFor(OutboundData data, decimal qty)
        {
            NumberRule("SHIPPING_PICK_DETAIL", "PK");
            var loc = Key("L");
            Exec("INSERT INTO location (LOC, LOC_NAME, IS_ACTIVE, STATUS, IS_MIXSKU, IS_MIXLOT, VOLUME, Y_COORD) VALUES (@loc, @loc, 'Y', 'OK', 'Y', 'Y', 0, 0)", new { loc });
            var lpn = Key("LPN");
            return (loc, NewStock(new InboundData.Goods { Owner = data.Owner, Sku = data.Sku, Pack = data.Pack, Loc = loc }, qty, lpn), lpn);
        }

        /// <summary>
        /// The owner's flow for its consumables orders (ORDER_TYPE_SC Consumables: created, allocated, picked, shipped,
        /// closed, cancelled) with those order status and step codes, an allocation rule for the goods' two SKUs and the
        /// number rules a consumables order takes its ids from.
        /// </summary>
        public static async Task ConsumablesFlow(HttpClient client, InboundData.Goods goods)
        {
            NumberRule("SHIPPING_ORDER", "SO");
            NumberRule("SHIPPING_PICK_DETAIL", "PK");
            NumberRule("INV_TRANS", "TR");
            var o = goods.Owner;
            Exec("INSERT INTO allocate_rule (ALLOCATE_RULE_ID, IS_ACTIVE) VALUES (@o, 'Y');"
                 + "INSERT INTO allocate_rule_detail (ALLOCATE_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE) VALUES (@o, 1, 1, 'Y');"
                 + "UPDATE sku_rule SET ALLOCATE_RULE_ID = @o WHERE OWNER_ID = @o;"
                 + "INSERT INTO owner_op_setting (OOPS_GUID, OWNER_ID, ORDER_TYPE_SC, IS_ACTIVE, IS_MANUL, WH_ID, IS_REVIEW, IS_LOADING, IS_WAVE, IS_STOCKUP, IS_HANDOVER, IS_WEIGHT) VALUES (@o, @o, 'Consumables', 'Y', 'Y', @wh, 'N', 'N', 'N', 'N', 'N', 'N')",
                new { o, wh = Warehouse });
            var steps = new[] { 10, 20, 30, 60, 150, 160 };
            for (var i = 0; i < steps.Length; i++)
                Exec("INSERT INTO owner_op_setting_list (GUID, OOPS_GUID, EXECUTE_STEP_SC, SEQ_NO, WH_ID) VALUES (@g, @o, @step, @seq, @wh)",
                    new { g = o + "-" + steps[i], o, step = steps[i], seq = (i + 1) * 10, wh = Warehouse });
            await SysCodes(client, "OrderStatus", steps);
            await SysCodes(client, "ExecuteOpStep", steps);
        }

        /// <summary>The goods' SKU rule (no serials, QC or shelf life), which the stock queries join.</summary>
        public static void SkuRule(InboundData.Goods goods)
        {
            Exec("INSERT INTO sku_rule (OWNER_ID, SKU_ID, IS_TRACK_VENDOR, IS_QC, IS_SERIAL, IS_SHELF_LIFE, WH_ID) VALUES (@o, @s, 'N', 'N', 'N', 'N', @wh)", new { o = goods.Owner, s = goods.Sku, wh = Warehouse });
        }

        /// <summary>The quantity of the SKU on the location (0 when it has none).</summary>
        public static decimal OnLoc(string sku, string loc)
        {
            return Dec(Scalar("SELECT COALESCE(SUM(INV_QTY), 0) FROM inv_lot_loc_lpn_case WHERE SKU_ID = @sku AND LOC = @loc", new { sku, loc }));
        }

        /// <summary>A new adjustment of the stock line by diff (its counted quantity inv + diff), with its status steps.</summary>
        public static string NewAdjustment(InboundData.Goods goods, string lot, string lpn, decimal inv, decimal diff)
        {
            var adjId = Key("AJ");
            Exec("INSERT INTO inv_adj (ADJ_ID, OWNER_ID, SKU_OWNER_ID, ADJ_STATUS_SC, TOTAL_CONFIRM_QTY, TOTAL_SKU_CLASS_COUNT, WH_ID) VALUES (@adjId, @o, @o, 10, 0, 0, @wh)",
                new { adjId, o = goods.Owner, wh = Warehouse });
            Exec("INSERT INTO inv_adj_status (GUID, ORDER_ID, STATUS, SEQ_NO) VALUES (@a, @adjId, 10, 10), (@b, @adjId, 60, 20)",
                new { a = adjId + "-10", b = adjId + "-60", adjId });
            Exec("INSERT INTO inv_adj_detail (ADJ_ID, LINE_ID, OWNER_ID, SKU_OWNER_ID, SKU_ID, LOT, KEY_LOT, LOC, LPN_ID, CASE_ID, INV_QTY, ADJ_QTY, DIFF_QTY, ADJ_STATUS_SC, PACK_ID, WH_ID)"
                 + " VALUES (@adjId, 1, @o, @o, @s, @lot, @key, @loc, @lpn, '*', @inv, @adj, @diff, 10, @p, @wh)",
                new { adjId, o = goods.Owner, s = goods.Sku, lot, key = "K" + lot, loc = goods.Loc, lpn, inv, adj = inv + diff, diff, p = goods.Pack, wh = Warehouse });
            return adjId;
        }

        /// <summary>The quantities of a stock line (INV, ALLOCATED, PICKED, PUTAWAY, HOLD), null when it has none.</summary>
        public static Dictionary<string, object> Line(string lot, string loc, string lpn)
        {
            var rows = Rows("SELECT INV_QTY, ALLOCATED_QTY, PICKED_QTY, PUTAWAY_QTY, HOLD_QTY FROM inv_lot_loc_lpn_case WHERE LOT = @lot AND LOC = @loc AND LPN_ID = @lpn AND CASE_ID = '*'",
                new { lot, loc, lpn });
            return rows.Count == 0 ? null : rows[0];
        }

        /// <summary>The quantities of a lot (INV, ALLOCATED, PICKED, HOLD).</summary>
        public static Dictionary<string, object> Lot(string lot)
        {
            return Rows("SELECT INV_QTY, ALLOCATED_QTY, PICKED_QTY, HOLD_QTY FROM inv_lot WHERE LOT = @lot", new { lot })[0];
        }

        public static decimal Dec(object value) => Convert.ToDecimal(value ?? 0m);
    }
}
