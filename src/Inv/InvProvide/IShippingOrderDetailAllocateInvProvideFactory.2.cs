/*
 * Declares a fluent builder for inventory providers on one shipping order detail. Init and every
 * setter return the factory itself, so calls chain, and Build returns the finished provider as an
 * IInvProvide.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.InvProvide.ReUse;
using SCM.WMS7.Service.Outbound;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.InvProvide
{
    public interface IShippingOrderDetailAllocateInvProvideFactory
    {
        IShippingOrderDetailAllocateInvProvideFactory Init(shipping_order_detail detail);
        IShippingOrderDetailAllocateInvProvideFactory SetOutboundFunctionService(OutboundFunction function);

        /// <summary>
        /// Takes the allocation rule details mapped to strings, the rotation rule id, a pack id and
        /// the surplus quantity in a single call.
        /// </summary>
        IShippingOrderDetailAllocateInvProvideFactory SetAllocateInfoList(Dictionary<allocate_rule_detail, string> allocateInfoList, string rotationRuleId, string packId, decimal surplus);
        IShippingOrderDetailAllocateInvProvideFactory SetSkuReplaceInfo(SkuReplaceRatioQty allocationInfo);
        IShippingOrderDetailAllocateInvProvideFactory SetOutboundCommonMethod(OutboundCommonMethod commonMethod);
        IShippingOrderDetailAllocateInvProvideFactory DisableCalculateAllocateInv();

        IShippingOrderDetailAllocateInvProvideFactory SetShippingDetailAllocateReUseInv(IShippingDetailAllocateReUseInv shippingDetailAllocateReUseInv);

        IShippingOrderDetailAllocateInvProvideFactory SetLogList(List<string> logList);
        IInvProvide Build();
        /// <summary>
        /// This setter also returns the factory, so it can sit anywhere in the chain before Build.
        /// </summary>
        IShippingOrderDetailAllocateInvProvideFactory SetAllocateInv(bool isAllocateInv);
    }
}
