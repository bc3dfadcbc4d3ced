/*
 * Chained builder for a shipping-order-line allocation provider. Init takes the order line, and
 * every setter returns the factory so calls chain. Build ends the chain by returning an
 * IInvProvide.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.InvProvide.ReUse;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.Inv.InvProvide;

public interface IShippingOrderDetailAllocateInvProvideFactory
{
    IShippingOrderDetailAllocateInvProvideFactory Init(shipping_order_detail detail);
    IShippingOrderDetailAllocateInvProvideFactory SetOutboundFunctionService(OutboundFunction function);
   /// <summary>
   /// Unlike the provider's own SetAllocateInfoList, this one also takes a pack id; surplus is the
   /// quantity still left to allocate.
   /// </summary>
   IShippingOrderDetailAllocateInvProvideFactory SetAllocateInfoList(Dictionary<allocate_rule_detail, string> allocateInfoList, string rotationRuleId, string packId, decimal surplus);

    IShippingOrderDetailAllocateInvProvideFactory SetSkuReplaceInfo(SkuReplaceRatioQty allocationInfo);

    IShippingOrderDetailAllocateInvProvideFactory SetOutboundCommonMethod(OutboundCommonMethod commonMethod);


    IShippingOrderDetailAllocateInvProvideFactory DisableCalculateAllocateInv();

    IShippingOrderDetailAllocateInvProvideFactory SetShippingDetailAllocateReUseInv(IShippingDetailAllocateReUseInv shippingDetailAllocateReUseInv);
    IShippingOrderDetailAllocateInvProvideFactory SetLogList(List<string> logList);

    IInvProvide Build();

    IShippingOrderDetailAllocateInvProvideFactory SetAllocateInv(bool isAllocateInv);



}
