/*
 * Chained builder for the stock-up provider: Init takes the order line, each setter returns the
 * factory, and Build closes the chain with an IInvProvide.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.Inv.InvProvide;

public interface IShippingOrderDetailStockupInvProvideFactory
{
    IShippingOrderDetailStockupInvProvideFactory Init(shipping_order_detail detail);

    IShippingOrderDetailStockupInvProvideFactory SetOutboundFunctionService(OutboundFunction function);

    /// <summary>
    /// Takes the same arguments as the allocation factory's SetAllocateInfoList: rules mapped to
    /// strings, a rotation rule id, a pack id and the remaining quantity.
    /// </summary>
    IShippingOrderDetailStockupInvProvideFactory SetAllocateInfoList(Dictionary<allocate_rule_detail, string> allocateInfoList, string rotationRuleId, string packId, decimal surplus);

    IShippingOrderDetailStockupInvProvideFactory SetOtherStockups(List<shipping_stockup_detail> otherStockupInfo);

    IShippingOrderDetailStockupInvProvideFactory SetStockRuleTrackFields(List<string> stockupfields);
    IShippingOrderDetailStockupInvProvideFactory SetLogList(List<string> logList);
    IInvProvide Build();

    IShippingOrderDetailStockupInvProvideFactory SetSkuReplaceInfo(SkuReplaceRatioQty allocationInfo);
}
