/*
 * Factory creating a replenishment suggest-location processor per sku_replenishment, with a
 * settable DynamicLocUsage string.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.SuggestLocProcessor
{
    /// <summary>
    /// 补货建议库位处理器工场
    /// </summary>
    public interface IReplenishmentSuggestLocFactory
    {
        string DynamicLocUsage { get; set; }

        IReplenishmentSuggestLocProcessor Create(sku_replenishment skuRep);
    }
}
