/*
 * Preloads the SKU info, pack and location caches from the pick task rows before container rules
 * are applied.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
    public class WaveCreatePickTaskContainerRulePrepareDataProcess : IDataProcessor<WavePickTaskReturn>
    {
        CacheOwnerInfo ownerInfo;
        CacheLocationData locData;
        ISkuPackService skuPackService;
        public WaveCreatePickTaskContainerRulePrepareDataProcess(CacheOwnerInfo ownerInfo
            , CacheLocationData locData,
            ISkuPackService skuPackService)
        {
            this.ownerInfo = ownerInfo;
            this.locData = locData;
            this.skuPackService = skuPackService;
        }

        public void Exceute(List<WavePickTaskReturn> data)
        {
            // The list must be non-empty: PrepareSku reads the owner from its first row with
            // First().
            this.PrepareSku(data);
            this.PreparePack(data);
            this.PrepareLocation(data);
        }

        private void PrepareSku(List<WavePickTaskReturn> data)
        {
            var skuIds = data.Select(n => n.SKU_ID).Distinct().ToArray();
            // Every row's SKUs are cached under the first row's OWNER_ID.
            var ownerId = data.First().OWNER_ID;
            ownerInfo.CacheOutboundSkuInfos(ownerId, skuIds);
        }

        private void PreparePack(List<WavePickTaskReturn> data)
        {
            // Pack ids are taken from the rows themselves rather than looked up from the cached
            // SKUs.
            List<string> packIds = data.Select(n => n.PACK_ID).Distinct().ToList();
            skuPackService.Register2(packIds);
        }

        private void PrepareLocation(List<WavePickTaskReturn> data)
        {
            // Distinct LOC values, so each location is registered once.
            List<string> locIds = data.Select(n => n.LOC).Distinct().ToList();

            this.locData.RegisterIds(locIds);
        }
    }
}
