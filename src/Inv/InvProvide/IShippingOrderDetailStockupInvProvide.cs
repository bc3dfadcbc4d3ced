/*
 * Stock-up provider for a shipping order line. It adds setters for other stock-up lines,
 * stock-rule tracking fields and SKU replacement quantities, plus a TrackFields array.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv.InvProvide;

/// <summary>
/// 出库订单备货提供的一系列信息
/// </summary>
public interface IShippingOrderDetailStockupInvProvide : IShippingOrderDetailInvProvide, IInvProvide, IHasLog
{
    string[] TrackFields { get; }

    void SetOtherStockups(List<shipping_stockup_detail> otherStockupInfo);

    void SetStockRuleTrackFields(List<string> stockupfields);


    void SetSkuReplaceInfo(SkuReplaceRatioQty allocationInfo);
}
