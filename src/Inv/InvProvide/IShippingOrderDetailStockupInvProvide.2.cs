/*
 * Declares a stockup variant of the shipping order detail provider. It exposes its tracking fields
 * and accepts other stockup details, stockup rule track fields and SKU replacement info.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.InvProvide
{
    /// <summary>
    /// 备货的库存提供
    /// </summary>
    public interface IShippingOrderDetailStockupInvProvide : IShippingOrderDetailInvProvide
    {
        /// <summary>
        /// 总的分配维度
        /// </summary>
        string[] TrackFields { get; }
        void SetOtherStockups(List<shipping_stockup_detail> otherStockupInfo);
        void SetStockRuleTrackFields(List<string> stockupfields);
        void SetSkuReplaceInfo(SkuReplaceRatioQty allocationInfo);
    }
}
