/*
 * Finds the piece locations for the current SKU and keeps only the inventory and used stock-ups at
 * those locations. It exposes them through PicLocs, Invs, Stockups and SkuReps, which the exceed
 * processor reads. The locations are resolved lazily from the owner's SKU replenishment rows, or
 * from GetConstraintLocsFunc when one is set, and cached until Reset. Resolving none throws a
 * BusinessException naming the owner and SKU. Lines drawn from inventory listed as uncompleted
 * replenishment get the base special fields and SSD_UDF10 "N".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Consts;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor
{
    public class ShippingWaveStockupPiceProcessor : ShippingWaveStockupAbstractProcessor
    {
        public List<sku_replenishment> SkuReps { get; set; }
        private CacheOwnerInfo ownerInfo;
        public void SetOwnerInfo(CacheOwnerInfo ownerInfo) {
            this.ownerInfo = ownerInfo;
        }
        private List<string> picLocs;
        public List<string> PicLocs {
            get {
                return picLocs;
            }
        }

        /// <summary>
        /// With a constraint function, every distinct location in the rows is replaced by the
        /// function's result whenever that result is not null, so an empty result still throws.
        /// Without a function, only rows going from StorageLoc to PieceLoc count.
        /// </summary>
        private void GeneratePicLocs() {
            if (picLocs == null)
            {
                var sr = ownerInfo.GetSkuReplenishment(SkuOwnerId, item.SKU_ID);
                if (GetConstraintLocsFunc != null) {
                    picLocs = sr.Select(n => n.LOC).Distinct().ToList();
                    var locs = GetConstraintLocsFunc.Invoke(details, item.SKU_ID);
                    if (locs != null) {
                        picLocs = locs;
                    }
                }
                else {
                    picLocs = sr.Where(n => n.FROM_LOC_USAGE == "StorageLoc" && n.TO_LOC_USAGE == "PieceLoc").Select(n=>n.LOC).Distinct().ToList();
                }
                if (picLocs.Count == 0)
                {
                    throw new BusinessException(C.R(string.Format(C.R("ShippingWaveStockupProcessor_000002"), item.OWNER_ID, item.SKU_ID)));
                }
                // All rows are kept, including those whose locations were not picked.
                SkuReps = sr;
            }
        }

        public Func<List<v_shipping_detail_list>, string, List<string>> GetConstraintLocsFunc { get; set; }

        private List<vinventory> invs;
        public List<vinventory> Invs {
            get {
                return invs;
            }
        }

        List<StockupUsedInfo> stockups;
        public List<StockupUsedInfo> Stockups {
            get {
                return stockups;
            }
        }

        public List<vinventory> UncompletedRepenishmentInvs { get; internal set; }

        public ShippingWaveStockupPiceProcessor(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo,
                                               wave_template template,
                                               List<string> trackFields,
                                               Dictionary<string, decimal> lineIdMap)
            : base(repo, template, trackFields, lineIdMap)
        {
        }
        
        protected override List<vinventory> FliterInv(WaveOrderStockupDetail item, List<vinventory> invs)
        {
            GeneratePicLocs();
            // Kept so the exceed processor reads exactly this filtered list.
            this.invs = invs.Where(s => (s.AVAILABLE_QTY > 0 && PicLocs.Contains(s.LOC))).ToList();
            return this.invs;
        }

        protected override bool IsValid(WaveOrderStockupDetail item)
        {
            return true;
        }
        
        protected override List<StockupUsedInfo> FilterUsedStockup(List<StockupUsedInfo> usedStockupInfo) {
            GeneratePicLocs();
            // Kept so the exceed processor can total stock-ups already made at piece locations.
            stockups = usedStockupInfo.Where(n => PicLocs.Contains(n.LOC)).ToList();
            return stockups;
        }

        protected override void SpecailGenerate(shipping_stockup_detail stockup, vinventory inv)
        {
            // Lines from any other inventory keep what the base generation produced.
            if (UncompletedRepenishmentInvs == null || !UncompletedRepenishmentInvs.Contains(inv)) {
                return;
            }
            base.SpecailGenerate(stockup, inv);
            stockup.SSD_UDF10 = "N";
        }

        protected override void Reset() {
            // Clearing picLocs makes the next SKU resolve its own locations. SkuReps, Invs and
            // Stockups are only replaced when they are next computed.
            picLocs = null;
            base.Reset();
        }
    }
}
