using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service
{
    public static class InvLotLocLpnCaseExtensions
    {
        /// <summary>
        /// 获取可用库存=在库量 - 分配量 - 拣货量 - 待上架量 - 管控量 - 占用量
        /// </summary>
        /// <param name="inv"></param>
        /// <returns></returns>
        public static decimal GetAvailableQty(this inv_lot_loc_lpn_case inv)
        {
            // A null PUTAWAY_QTY counts as 0. For INV 100, ALLOCATED 20, PICKED 10, PUTAWAY 5,
            // HOLD 0 and TAKEUP 0, the available quantity is 65. The result can be negative.
            return inv.INV_QTY - inv.ALLOCATED_QTY - inv.PICKED_QTY - (inv.PUTAWAY_QTY ?? default) - inv.HOLD_QTY - inv.TAKEUP_QTY;
        }
    }
}
