/*
 * Picks pieces from case locations. As in the case processor, locations come from the SKU's active
 * StorageLoc-to-CaseLoc replenishment rules, but here without CasePieceLoc, optionally narrowed by
 * GetConstraintLocsFunc and cached in caseLocs until Reset. Any positive quantity in those
 * locations qualifies, and GetPackDetail steps down from case to inner to each pack, so partial
 * cases can be taken. ToLocs and GetSkuRep expose the same locations and rules to an exceed
 * processor.
 */
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor.PackLevelGroup
{
    public class ShippingWaveStockupPieceInCaseLocProcessor       
        : ShippingWaveStockupAbstractProcessor, IExceedLocProcess
    {
        private List<string> caseLocs;
        public ShippingWaveStockupPieceInCaseLocProcessor(CrudRepositoryBase repo
            , CacheOwnerInfo ownerInfo
            , ISkuPackService skuPackService
            , CacheLocationData locationData
            , wave_template template
            , List<string> trackFields
            , Dictionary<string, decimal> lineIdMap)
            : base(repo, ownerInfo, skuPackService, locationData, template, trackFields, lineIdMap)
        {
        }

        private void GenerateCaseLocs()
        {
            // When no rule matches, an empty list is cached, so the rule lookup runs once until
            // Reset clears it.
            if (caseLocs == null)
            {
                List<sku_replenishment> skuReps = ownerInfo.GetSkuReplenishment(SkuOwnerId, SkuId);
                List<string> constraintLocs = null;
                // A null func or a null result means no restriction, while an empty result removes
                // every rule.
                if (GetConstraintLocsFunc != null)
                {
                    constraintLocs = GetConstraintLocsFunc(details, SkuId);
                }

                var filterReps = skuReps.Where(n =>
                    n.IS_ACTIVE == "Y"
                    && n.FROM_LOC_USAGE == "StorageLoc"
                    && n.TO_LOC_USAGE.IsIn("CaseLoc")
                    );

                if (constraintLocs != null)
                {
                    filterReps = filterReps.Where(n => constraintLocs.Contains(n.LOC));
                }

                // SkuReps is assigned only here, so GetSkuRep needs CaseLocs to have been read
                // first; otherwise SkuReps is still null.
                SkuReps = filterReps.ToList();
                caseLocs = SkuReps.Select(n => n.LOC).Distinct().ToList();
            }
        }

        private List<sku_replenishment> SkuReps { get; set; }
        public List<string> CaseLocs
        {
            get
            {
                if (caseLocs == null)
                {
                    GenerateCaseLocs();
                }
                return caseLocs;
            }
        }
        public List<string> ToLocs
        {
            get { return CaseLocs; }
        }

        public Func<List<v_shipping_detail_list>, string, List<string>> GetConstraintLocsFunc { get; set; }
        public List<vinventory> UncompletedRepenishmentInvs { get; internal set; }

        protected override List<vinventory> GetValidInvs(WaveOrderStockupDetail item, List<vinventory> invs)
        {
            
            // There is no full-case minimum here; any positive quantity counts, and a null
            // AVAILABLE_QTY fails the comparison.
            return invs.Where(s =>
                    s.AVAILABLE_QTY > 0
                    && CaseLocs.Contains(s.LOC)
                    ).ToList();
        }

        protected override bool IsValid(WaveOrderStockupDetail item)
        {
            // Only a case location is required; no case pack is checked, since GetPackDetail falls
            // back to smaller packs.
            return CaseLocs.Count > 0;
        }

        protected override void SpecailGenerate(shipping_stockup_detail stockup, vinventory inv)
        {
            // SSD_UDF10 becomes "N" only for inventory listed in UncompletedRepenishmentInvs; a
            // null list changes nothing.
            if (UncompletedRepenishmentInvs == null || !UncompletedRepenishmentInvs.Contains(inv))
            {
                return;
            }
            stockup.SSD_UDF10 = "N";
        }

        public sku_replenishment GetSkuRep(string toLoc)
        {
            return SkuReps.FirstOrDefault(n => n.LOC == toLoc);
        }

        protected override pack_detail GetPackDetail(string packId, vinventory inv, decimal orderQty)
        {            
            // Example with case 12, inner 4 and each 1: order 9 and available 30 give currQty 9;
            // 12 exceeds 9 and 4 fits, so the inner pack is returned. The result is null if no
            // pack fits.
            var currQty = Math.Min(orderQty, inv.AVAILABLE_QTY ?? 0);
            SkuPackService.Init(packId);
            if (SkuPackService.CasePack != null && SkuPackService.CasePack.PACK_QTY <= currQty)
            {
                return SkuPackService.CasePack;
            }
            if (SkuPackService.InnerPack != null && SkuPackService.InnerPack.PACK_QTY <= currQty)
            {
                return SkuPackService.InnerPack;
            }
            if (SkuPackService.EAPack != null && SkuPackService.EAPack.PACK_QTY <= currQty)
            {
                return SkuPackService.EAPack;
            }
            return null;
        }

        protected override void Reset()
        {
            // Clearing caseLocs makes the next CaseLocs read rebuild both the locations and
            // SkuReps.
            caseLocs = null;
            base.Reset();
        }
    }
}
