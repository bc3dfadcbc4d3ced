/*
 * Plans stock-up lines from pick locations that active replenishment rules fill from storage into
 * case or case-piece locations. PicLocs builds that location list once from the owner's cached
 * rules, narrowed by GetConstraintLocsFunc when it is set, and keeps the matching rules in SkuReps
 * for GetSkuRep. IsValid, GetValidInvs and ToLocs all read the same list, and Reset clears it so
 * it is rebuilt for the next SKU.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor.PackLevelGroup
{
    public class ShippingWaveStockupPieceNoInvsProcessor : ShippingWaveStockupAbstractProcessor, IExceedLocProcess
    {
        private List<string> picLocs;

        public ShippingWaveStockupPieceNoInvsProcessor(CrudRepositoryBase repo, CacheOwnerInfo ownerInfo, ISkuPackService skuPackService, Cache.CacheLocationData locationData, wave_template template
            , List<string> trackFields, Dictionary<string, decimal> lineIdMap)
            : base(repo, ownerInfo, skuPackService, locationData, template, trackFields, lineIdMap) { }

        /// <summary>
        /// A null constraint list leaves the rules unfiltered, but an empty one removes every rule,
        /// so PicLocs comes back empty and IsValid is false.
        /// </summary>
        private void GeneratePicLocs()
        {
            if (picLocs == null)
            {
                var skuRepMaps = ownerInfo.GetSkuReplenishment(this.SkuOwnerId, this.SkuId);
                var constraintLocs = default(List<string>);
                if (GetConstraintLocsFunc != null)
                {
                    constraintLocs = GetConstraintLocsFunc(details, SkuId);
                }
                var repsResult = skuRepMaps.Where(n => n.IS_ACTIVE == "Y" && n.FROM_LOC_USAGE == "StorageLoc" && n.TO_LOC_USAGE.IsIn("CaseLoc", "CasePieceLoc"));
                if (constraintLocs != null)
                {
                    repsResult = repsResult.Where(n => constraintLocs.Contains(n.LOC));
                }
                // SkuReps is set only here, so PicLocs must be read before GetSkuRep, and read
                // again after Reset, for SkuReps to hold the current SKU's rules.
                this.SkuReps = repsResult.ToList();
                picLocs = this.SkuReps.Select(n => n.LOC).Distinct().ToList();
            }
        }

        private List<sku_replenishment> SkuReps
        {
            get;
            set;
        }

        public List<string> PicLocs
        {
            get
            {
                if (picLocs == null)
                {
                    GeneratePicLocs();
                }
                return picLocs;
            }
        }
        public List<string> ToLocs
        {
            get
            {
                return PicLocs;
            }
        }

        public Func<List<v_shipping_detail_list>, string, List<string>> GetConstraintLocsFunc
        {
            get;
            set;
        }

        public List<vinventory> UncompletedRepenishmentInvs
        {
            get;
            internal set;
        }

        protected override List<vinventory> GetValidInvs(WaveOrderStockupDetail item, List<vinventory> invs)
        {
            // A null AVAILABLE_QTY fails the > 0 test, so those rows are dropped along with rows
            // outside the pick locations.
            return invs.Where(s => s.AVAILABLE_QTY > 0 && PicLocs.Contains(s.LOC)).ToList();
        }
        protected override bool IsValid(WaveOrderStockupDetail item)
        {
            return this.PicLocs.Count > 0;
        }

        protected override void SpecailGenerate(shipping_stockup_detail stockup, vinventory inv)
        {
            // Only lines drawn from rows in the unfinished-replenishment list get SSD_UDF10 = "N";
            // when no list is set, nothing is marked.
            if (UncompletedRepenishmentInvs == null || !UncompletedRepenishmentInvs.Contains(inv))
            {
                return;
            }
            stockup.SSD_UDF10 = "N";
        }

        public sku_replenishment GetSkuRep(string toLoc)
        {
            return this.SkuReps.FirstOrDefault(n => n.LOC == toLoc);
        }

        protected override pack_detail GetPackDetail(string packId, vinventory inv, decimal orderQty)
        {
            // Capping by the row's stock means a pack must fit both the order and the row, and
            // packs are tried largest first. With order 30, available 25, case 24 and inner 6,
            // availQty is 25 and the case is returned. With order 10 the inner pack is returned,
            // and when nothing fits the result is null.
            decimal availQty = Math.Min(orderQty, inv.AVAILABLE_QTY ?? 0);
            this.SkuPackService.Init(packId);
            if (SkuPackService.CasePack != null && SkuPackService.CasePack.PACK_QTY <= availQty)
            {
                return this.SkuPackService.CasePack;
            }
            else if (SkuPackService.InnerPack != null && SkuPackService.InnerPack.PACK_QTY <= availQty)
            {
                return this.SkuPackService.InnerPack;
            }
            else if (SkuPackService.EAPack != null && SkuPackService.EAPack.PACK_QTY <= availQty)
            {
                return this.SkuPackService.EAPack;
            }
            return null;
        }

        protected override void Reset()
        {
            // The next PicLocs read then rebuilds the list for the SKU that is current at that
            // time.
            picLocs = null;
            base.Reset();
        }
    }
}
