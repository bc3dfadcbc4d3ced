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
    /// The stock jobs over HTTP (JOBS.md part 4): each moves stock through the stored procedure
    /// SP_INVENTORY_EXECUTE (Schema/procedures.sql), and each test reads the quantities it leaves on the
    /// stock line (inv_lot_loc_lpn_case) and on its lot (inv_lot).
    /// </summary>
    [Collection("host")]
    public class StockJobTests
    {
        private readonly HostFixture host;

        public StockJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task N5_held_stock_leaves_the_available_quantity_and_a_partial_unhold_gives_part_back()
        {
            var (goods, lot, lpn) = NewStockLine(10);

            var held = (JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/ExecuteHold", new
            {
                invHoldList = new[] { new { OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = goods.Sku, LOT = lot, KEY_LOT = "K" + lot, LOC = goods.Loc, LPN_ID = lpn, CASE_ID = "*", HOLD_QTY = 4, HOLD_REASON_SC = "QC" } }
            });

            var result = Assert.Single(held);
            Assert.True((string)result["IS_OK"] == "Y", (string)result["ERROR_MSG"]);
            Assert.Equal(4m, Dec(Line(lot, goods.Loc, lpn)["HOLD_QTY"]));
            Assert.Equal(4m, Dec(Lot(lot)["HOLD_QTY"]));
            var released = (JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/ExecuteUnHold", new
            {
                invHoldList = new[] { new { HOLD_ID = (string)result["DATA_ID"], UNHOLD_QTY = 1, OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = goods.Sku, LOT = lot, KEY_LOT = "K" + lot, LOC = goods.Loc, LPN_ID = lpn, CASE_ID = "*" } }
            });
            Assert.True((string)released[0]["IS_OK"] == "Y", (string)released[0]["ERROR_MSG"]);
            Assert.Equal(3m, Dec(Line(lot, goods.Loc, lpn)["HOLD_QTY"]));
            Assert.Equal(10m, Dec(Line(lot, goods.Loc, lpn)["INV_QTY"]));
        }

        [Fact]
        public async Task N6_a_confirmed_adjustment_changes_the_stock_and_one_taking_held_stock_is_refused()
        {
            var (goods, lot, lpn) = NewStockLine(10);
            var adjId = NewAdjustment(goods, lot, lpn, 10, -3);

            var confirmed = (JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/ConfirmInvAdjDetail", new { adjId, lineIds = "1" });

            Assert.True((string)confirmed[0]["IS_OK"] == "Y", (string)confirmed[0]["ERROR_MSG"]);
            Assert.Equal(7m, Dec(Line(lot, goods.Loc, lpn)["INV_QTY"]));
            Assert.Equal(7m, Dec(Lot(lot)["INV_QTY"]));
            Assert.Equal(60, Convert.ToInt32(Scalar("SELECT ADJ_STATUS_SC FROM inv_adj_detail WHERE ADJ_ID = @adjId", new { adjId })));

            // 7 on hand, 5 of them held: taking 3 more away is short of available stock and changes nothing.
            Exec("UPDATE inv_lot_loc_lpn_case SET HOLD_QTY = 5 WHERE LOT = @lot", new { lot });
            var shortId = NewAdjustment(goods, lot, lpn, 7, -3);
            var refused = (JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/ConfirmInvAdjDetail", new { adjId = shortId, lineIds = "1" });
            Assert.Equal("N", (string)refused[0]["IS_OK"]);
            Assert.Contains("Inventory short: available qty 2 < 3", (string)refused[0]["ERROR_MSG"]);
            Assert.Equal(7m, Dec(Line(lot, goods.Loc, lpn)["INV_QTY"]));
        }
    }
}
