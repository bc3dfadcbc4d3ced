/*
 * Creates a suggest-location processor for one SKU replenishment; DynamicLocUsage is a settable
 * string.
 */
using ScmPublicDataService.ViewModel.Common;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.SuggestLocProcessor
{
    public interface IReplenishmentSuggestLocFactory
    {
        string DynamicLocUsage { get; set; }

        IReplenishmentSuggestLocProcessor Create(sku_replenishment skuRep);
    }
}
