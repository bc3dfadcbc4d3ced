using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.OrderPreProcessor
{
    /// <summary>
    /// 订单分配库存高频接口
    /// </summary>
    public interface IOrderAllocateInvPreProcessor : IOrderPreProcessor
    {
        /// <summary>
        /// 只添加库存 不保存修改 不添加明细（明细以及订单数据 在外部已经添加 如不 完全分配 剩余数量）
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="invs"></param>
        void AddInvs(shipping_order_detail detail, List<vinventory> invs);
    }
}
