/*
 * Counts a shipping detail line's distributed quantity as allocated plus picked plus shipped, with
 * each missing quantity counted as zero; for example, 5, null and 2 give 7.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty
{
    /// <summary>分配(分配数量+拣货数量+出库数量)</summary>
    public class OrderDetailCalcAllocateDistributedQty : IOrderDetailCalcDistributedQty
    {
        public decimal Calc(v_shipping_detail_list vdetail)
        {
            return vdetail.ALLOCATED_QTY.GetValueOrDefault()
                + vdetail.PICKED_QTY.GetValueOrDefault()
                + vdetail.SHIPPED_QTY.GetValueOrDefault();
        }
    }
}
