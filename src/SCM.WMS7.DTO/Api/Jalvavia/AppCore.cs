using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.DTO.Api.Jalvavia
{
    /// <summary>Unit conversions of a SKU's pack (pack_detail rows of the pack, read through the pack service).</summary>
    public class AppCore
    {
        public static AppCore GetInstance() => new AppCore();

        /// <summary>The base-unit quantity of <paramref name="qty"/> of the unit <paramref name="uomId"/> in the pack;
        /// null when the pack has no such unit.</summary>
        public decimal? TransferQty(ISkuPackService skuPackService, string packId, string uomId, decimal qty)
        {
            skuPackService.Init(packId);
            var packDetail = skuPackService.GetPackByUom(uomId);
            return packDetail == null ? null : packDetail.PACK_QTY * qty;
        }

        /// <summary>How many of the unit <paramref name="toUomId"/> one <paramref name="fromUomId"/> makes in the pack
        /// (the ratio of their pack quantities, unrounded); null when the pack lacks either unit.</summary>
        public decimal? TransferRateAccurate(ISkuPackService skuPackService, string packId, string fromUomId, string toUomId, PackType packType)
        {
            skuPackService.Init(packId);
            var from = skuPackService.GetPackByUom(fromUomId);
            var to = skuPackService.GetPackByUom(toUomId);
            if (from == null || to == null)
            {
                return null;
            }
            return from.PACK_QTY / to.PACK_QTY;
        }
    }
}
