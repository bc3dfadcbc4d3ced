/*
 * Prepares SKU and pack data for the order lines. It caches outbound SKU information for the
 * distinct SKUs under the first line's owner, then registers with the pack service every pack id
 * used. Those ids come from the lines themselves and from the cached SKUs. Init must run first,
 * and an empty line list does nothing.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Outbound.AllocateNew.PreLoadProcessor
{
    public class SkuPreLoadProcessor : IPreLoadProcessor
    {
        private CacheOwnerInfo cacheOwnerInfo;
        private ISkuPackService skuPackService;
        private List<shipping_order_detail> details;

        public SkuPreLoadProcessor(CacheOwnerInfo cacheOwnerInfo, ISkuPackService skuPackService)
        {
            this.cacheOwnerInfo = cacheOwnerInfo;
            this.skuPackService = skuPackService;
        }

        public void Init(List<shipping_order_detail> details)
        {
            this.details = details;
        }

        public void PreLoad()
        {
            if (details.IsEmpty())
            {
                return;
            }
            string ownerId = details.FirstOrDefault().OWNER_ID;
            var skuIds = details.Select(s => s.SKU_ID).Distinct().ToArray();
            // Must come before GetSkus below, which reads the SKUs from this cache.
            this.cacheOwnerInfo.CacheOutboundSkuInfos(ownerId, skuIds);
            var packIds = details.Where(w => !string.IsNullOrEmpty(w.PACK_ID)).Select(s => s.PACK_ID).Distinct().ToList();
            // Union removes duplicates. Line packs [P1] and SKU packs [P1, P2] give [P1, P2].
            packIds = packIds.Union(this.cacheOwnerInfo.GetSkus(ownerId, skuIds).Select(s => s.PACK_ID).Distinct().ToList()).ToList();
            this.skuPackService.Register2(packIds);
        }
    }
}
