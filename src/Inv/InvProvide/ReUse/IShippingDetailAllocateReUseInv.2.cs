using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.InvProvide.ReUse
{
    /// <summary>
    /// AddInvs and GetInvs take the same rule detail and shipping detail pair. Init scopes the
    /// store to one shipping order id.
    /// </summary>
    public interface IShippingDetailAllocateReUseInv
    {
        /// <summary>
        /// 首先初始化
        /// </summary>
        /// <param name="shippingOrderId"></param>
        void Init(string shippingOrderId);

        /// <summary>
        /// 添加库存
        /// </summary>
        /// <param name="ruleDetail"></param>
        /// <param name="detail"></param>
        /// <param name="invs"></param>
        void AddInvs(allocate_rule_detail ruleDetail, shipping_order_detail detail, List<vinventory> invs);

        /// <summary>
        /// 获取库存信息
        /// </summary>
        /// <param name="ruleDetail"></param>
        /// <param name="detail"></param>
        /// <returns></returns>
        List<vinventory> GetInvs(allocate_rule_detail ruleDetail, shipping_order_detail detail);
    }
}
