/*
 * Extends the order pre-processor with AddInvs, which passes in a list of inventories for one
 * shipping order detail.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.OrderPreProcessor
{
    /// <summary>
    /// 出库单分配库存预处理接口
    /// </summary>
    public interface IOrderAllocateInvPreProcessor: IOrderPreProcessor
    {
        void AddInvs(shipping_order_detail detail, List<vinventory> invs);
    }
}
