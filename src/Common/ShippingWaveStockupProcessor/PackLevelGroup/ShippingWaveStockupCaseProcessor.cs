/*
 * Picks stock for a wave line from case-level pick locations. The locations come from the SKU's
 * active replenishment rules that move goods from StorageLoc to CaseLoc or CasePieceLoc,
 * optionally narrowed by GetConstraintLocsFunc. CaseLocs builds and caches that list on first
 * read, and the same pass fills SkuReps, which GetSkuRep later searches. Through ToLocs and
 * GetSkuRep, an exceed processor therefore sees exactly these locations and rules. IsValid,
 * GetValidInvs and GetPackDetail all work in whole cases, and Reset clears the cache so the next
 * read rebuilds it.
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
    public class ShippingWaveStockupCaseProcessor       
        : ShippingWaveStockupAbstractProcessor, IExceedLocProcess
    {
        private List<string> caseLocs;
        public ShippingWaveStockupCaseProcessor(CrudRepositoryBase repo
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
            // When no rule matches, caseLocs becomes an empty list rather than null, so the lookup
            // still runs only once until the next Reset.
            if (caseLocs == null)
            {
                List<sku_replenishment> skuReps = ownerInfo.GetSkuReplenishment(SkuOwnerId, SkuId);
                List<string> constraintLocs = null;
                // A null func or a null result means no restriction, while an empty result filters
                // out every rule.
                if (GetConstraintLocsFunc != null)
                {
                    constraintLocs = GetConstraintLocsFunc(details, SkuId);
                }

                var filterReps = skuReps.Where(n =>
                    n.IS_ACTIVE == "Y"
                    && n.FROM_LOC_USAGE == "StorageLoc"
                    && n.TO_LOC_USAGE.IsIn("CaseLoc", "CasePieceLoc")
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

        public Func<List<v_shipping_detail_list>, string, List<string>> GetConstraintLocsFunc { get; set; }
        public List<vinventory> UncompletedRepenishmentInvs { get; internal set; }
        public List<string> ToLocs
        {
            get { return CaseLocs; }
        }

        protected override List<vinventory> GetValidInvs(WaveOrderStockupDetail item, List<vinventory> invs)
        {
            SkuPackService.Init(item.PACK_ID);
            var caseQty = SkuPackService.CasePack.PACK_QTY.Value;
            // Only locations holding at least one full case qualify: with a case of 12, a location
            // holding 10 is dropped, and a null AVAILABLE_QTY fails the lifted comparison and is
            // dropped too.
            return invs.Where(s =>
            s.AVAILABLE_QTY >= caseQty
            && CaseLocs.Contains(s.LOC)
            ).ToList();
        }

        protected override bool IsValid(WaveOrderStockupDetail item)
        {
            // With no case locations the line is rejected before the pack is even loaded.
            if (CaseLocs.Count == 0)
            {
                return false;
            }
            SkuPackService.Init(item.PACK_ID);
            return SkuPackService.CasePack != null;
        }

        protected override void SpecailGenerate(shipping_stockup_detail stockup, vinventory inv)
        {
            // Only inventory listed in UncompletedRepenishmentInvs gets SSD_UDF10 set to "N"; a
            // null list leaves every stockup unchanged.
            if (UncompletedRepenishmentInvs == null || !UncompletedRepenishmentInvs.Contains(inv))
            {
                return;
            }
            stockup.SSD_UDF10 = "N";
        }

        protected override pack_detail GetPackDetail(string packId, vinventory inv, decimal orderQty)
        {

            // Example with a case of 12: order 30 and available 20 give currQty 20, so the case
            // pack is returned; order 8 gives null. A null PACK_QTY also fails the comparison.
            var currQty = Math.Min(orderQty, inv.AVAILABLE_QTY ?? 0);
            SkuPackService.Init(packId);
            if (SkuPackService.CasePack != null
                && SkuPackService.CasePack.PACK_QTY <= currQty)
            {
                return SkuPackService.CasePack;
            }
            return null;
        }

        protected override void Reset()
        {
            // Clearing caseLocs makes the next CaseLocs read regenerate both the locations and
            // SkuReps.
            caseLocs = null;
            base.Reset();
        }

        public sku_replenishment GetSkuRep(string toLoc)
        {
            // Returns the first rule whose LOC equals toLoc, or null when none matches.
            return SkuReps.FirstOrDefault(n => n.LOC == toLoc);
        }
    }
}
