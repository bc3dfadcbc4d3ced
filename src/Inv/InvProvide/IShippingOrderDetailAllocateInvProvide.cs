/*
 * Adds setters for SKU replacement quantities and shared outbound helper methods to the
 * shipping-order-line provider, which already brings in IInvProvide and IHasLog.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.Inv.InvProvide;

/// <summary>
/// 出库订单多次动态分配流程下使用的库存工厂
/// </summary>
public interface IShippingOrderDetailAllocateInvProvide:IShippingOrderDetailInvProvide,IInvProvide,IHasLog
{

    void SetSkuReplaceInfo(SkuReplaceRatioQty allocationInfo);

    void SetOutboundCommonMethod(OutboundCommonMethod commonMethod);

}
