/*
 * Declares an inventory provider bound to one shipping order detail. It combines IInvProvide's
 * rule, surplus quantity and inventory batches with IHasLog's log setter. Init binds the detail,
 * setters supply allocation info and the outbound function service, and AllocateInv works through
 * one rule's inventory list while updating the surplus by reference.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.InvProvide.ReUse;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Setting.AllocateRule;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.InvProvide
{
    /// <summary>
    /// 提供出库数据
    /// </summary>
    public interface IShippingOrderDetailInvProvide : IInvProvide, IHasLog
    {
        /// <summary>
        /// 当前出库令明细
        /// </summary>
        shipping_order_detail Detail { get; }

        bool IsNeedAllocateInv { get; }

        void Init(shipping_order_detail detail);
        /// <summary>
        /// 过滤掉今天分配在相同库存上的库存
        /// </summary>
        void FilterSameInv();

        void SetAllocateInv(bool isAllocateInv);

        /// <summary>
        /// Unlike the factory's version, this overload takes no pack id.
        /// </summary>
        void SetAllocateInfoList(Dictionary<allocate_rule_detail, string> allocateInfoList, string rotationRuleId, decimal surplusQty);

        void SetOutboundFunctionService(OutboundFunction function);
        /// <summary>
        /// 分配库存
        /// </summary>
        /// <returns></returns>
        List<vinventory> AllocateInv(allocate_rule_detail rule, List<vinventory> vinvenroryList, ref decimal surplusQty);

    }
}
