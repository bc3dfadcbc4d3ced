/*
 * Stockup variant of WaveAllocatePrepareDataProcess. Order, SKU and customer preparation stay as
 * in the base. Before the over-allocation inventory locations are registered, it also fills data
 * for replenishment rules that target a specified location with usage CasePieceLoc.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
    public class WaveStockupPrepareDataProcess : WaveAllocatePrepareDataProcess
    {
        ISkuReplenishmentFillData skuReplenishmentFillData;
        public WaveStockupPrepareDataProcess(
            CacheShippingOrderRelatedData relatedData
          , CacheOwnerInfo ownerInfo
          , CacheParterData partnerInfo
          , ISkuPackService skuPackService
          , CacheWaveTemplateData waveTemplateData
          , CacheLocationData locData
          , ISkuReplenishmentFillData skuReplenishmentFillData)
            : base(relatedData, ownerInfo, partnerInfo, skuPackService, waveTemplateData, locData)
        {
            this.skuReplenishmentFillData = skuReplenishmentFillData;
        }

        public override void ExceuteOverAllocateInvs(List<sku_replenishment> skuReps, List<vinventory> invs)
        {
            // Runs before the base call, so the rules are filled even when invs is empty and the
            // base returns early.
            this.PrepareSkuRepLocInvs(skuReps);

            base.ExceuteOverAllocateInvs(skuReps, invs);
        }


        /// <summary>
        /// 预加载sku_replenishment，to_loc_usage=CasePieceLoc的库存
        /// </summary>
        void PrepareSkuRepLocInvs(List<sku_replenishment> skuReps)
        {
            string validToLocUsage = "CasePieceLoc";
            // Both conditions must hold, and the usage must equal "CasePieceLoc" exactly, since
            // string == compares case-sensitively.
            var skuRepToLocs = skuReps.Where(n => n.TO_LOC_TYPE == SkuReplenishmentToLocType.Specified.OrdinalCode()
                            && n.TO_LOC_USAGE == validToLocUsage).ToList();
            if (skuRepToLocs.Count > 0)
            {
                // All matching rules are filled under the first rule's OWNER_ID.
                var ownerId = skuRepToLocs.First().OWNER_ID;
                this.skuReplenishmentFillData.Fill(ownerId, skuRepToLocs);

            }
        }
    }
}
