/*
 * Computes a shipping detail's distributed quantity as the larger of stock-up plus pre-allocated
 * and allocated plus picked plus shipped, with nulls counted as zero. For example, 4+3=7 against
 * 2+1+0=3 gives 7.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty
{
    /// <summary>备货(备货已分+预分配数量)</summary>
    public class OrderDetailCalcStockupDistributedQty : IOrderDetailCalcDistributedQty
    {
        public decimal Calc(v_shipping_detail_list vdetail)
        {
            return Math.Max(vdetail.STOCKUP_QTY.GetValueOrDefault() + vdetail.PREALLOCATED_QTY.GetValueOrDefault(),
                vdetail.ALLOCATED_QTY.GetValueOrDefault() + vdetail.PICKED_QTY.GetValueOrDefault() + vdetail.SHIPPED_QTY.GetValueOrDefault());
        }
    }
}
