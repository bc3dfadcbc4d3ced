/*
 * Turns stock-up lines taken from storage locations into replenishment preview requests for the
 * piece locations. The storage and piece processors must be set through the two setters before any
 * override runs, because filtering, validation and the used-quantity methods read their locations,
 * inventory and replenishments. It runs only when the template turns on exceed stock-up and
 * replenishment, names a replenishment template, and the piece processor has found piece
 * locations. Pending replenishment quantity is tracked in cached fields that GetOtherUsedQty fills
 * and GenerateExceed then spends. No Reset override here clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Consts;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor
{
    public class ShippingWaveStockupExceedProcessor: ShippingWaveStockupAbstractProcessor
    {
        /// <summary>
        /// When true, GenerateExceed adds a line's quantity to an existing request with the same
        /// LPN, location, SkuRep and tracking key, instead of adding a new request.
        /// </summary>
        public bool IsMegerExceeds { get; set; }
        private ShippingWaveStockupPiceProcessor piceProcessor;
        private ShippingWaveStockupStorageProcessor storageProcessor;

        public ShippingWaveStockupExceedProcessor(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo,
                                                wave_template template,
                                                List<string> trackFields,
                                                Dictionary<string, decimal> lineIdMap)
            : base(repo, template, trackFields, lineIdMap)
        {
            // Created here so GenerateExceed can add to or merge into it without a null check.
            Exceeds = new List<ReplenishmentPreViewRequestDTO>();
        }

        public void SetPiceProcessor(ShippingWaveStockupPiceProcessor piceProcessor) {
            this.piceProcessor = piceProcessor;
        }

        public void SetStorageProcessor(ShippingWaveStockupStorageProcessor storageProcessor) {
            this.storageProcessor = storageProcessor;
        }

        protected override List<vinventory> FliterInv(WaveOrderStockupDetail item, List<vinventory> invs)
        {
            // Only inventory with positive available quantity at the storage processor's storage
            // locations is used.
            var validLocIds = storageProcessor.StorgLocs;
            return invs.Where(s => (s.AVAILABLE_QTY > 0 && validLocIds.Contains(s.LOC))).ToList();
        }

        protected override bool IsValid(WaveOrderStockupDetail item)
        {
            // PicLocs stays null until the piece processor has filtered inventory or used
            // stock-ups, so the piece processor has to run before this one, as in the builder's
            // list.
            return "Y".Equals(template.IS_EXCEED_STOCKUP) && 
                   "Y".Equals(template.IS_REPLENISHMENT) && 
                   !string.IsNullOrEmpty(template.REPLENISHMENT_TEMPLATE_ID) && 
                   (piceProcessor.PicLocs != null && piceProcessor.PicLocs.Count > 0);
        }

        protected override void SpecailGenerate(shipping_stockup_detail stockup, vinventory inv)
        {
            base.SpecailGenerate(stockup, inv);
            // After the base fills the line from inv, LOC is replaced by the first piece location.
            // The inventory's own location is kept only in the request's Inv key.
            stockup.LOC = ExceedLoc;
            stockup.SSD_UDF10 = "N";
        }

        /// <summary>
        /// LOC is the one field SpecailGenerate overrides, so it is the only one reported as
        /// special.
        /// </summary>
        protected override bool IsSpecailField(string field) {
            return "LOC".Equals(field);
        }
        
        protected override decimal GetTotalOtherUsedQty() {
            // Quantity already stocked up from piece locations minus what those locations still
            // have available: 30 stocked up against 20 available gives 10. The result is not
            // clamped, so it can be negative.
            return piceProcessor.Stockups.Where(n=> piceProcessor.PicLocs.Contains(n.LOC)).Sum(n=> n.STOCKUP_QTY) -
                               piceProcessor.Invs.Where(n => piceProcessor.PicLocs.Contains(n.LOC)).Sum(n => n.AVAILABLE_QTY).GetValueOrDefault();
        }

        #region for replenishment
        /// <summary>
        /// Computed once and then cached. It is the stock-up quantity at ExceedLoc minus the
        /// available quantity there, floored at zero: 50 used against 35 available gives 15, and 50
        /// against 60 gives 0.
        /// </summary>
        private decimal GetExceedQty(string loc) {
            if (!exceedQty.HasValue) {
                exceedQty = allUsedStokups.Where(n=> n.LOC == ExceedLoc).Sum(n=> n.STOCKUP_QTY) - 
                          allInvs.Where(n => n.LOC == ExceedLoc).Sum(n => n.AVAILABLE_QTY).GetValueOrDefault();
                if (exceedQty < 0) {
                    exceedQty = 0;
                }
            }
            return exceedQty.Value;
        }
        
        /// <summary>
        /// Overwrites the cache, so later GetExceedQty calls see only the remainder left after
        /// pending replenishment was set against it.
        /// </summary>
        private void SetExceedQty(decimal exceedQty) {
            this.exceedQty = exceedQty;
        }

        /// <summary>
        /// Replenishment bookkeeping. The first exceed quantity met, the unconfirmed quantity
        /// summed once per location, the surplus left for GenerateExceed, the locations already
        /// summed, and the GetExceedQty cache.
        /// </summary>
        private decimal? replenishmentExceedQty;
        private decimal replenishmentAllLocQty;
        private decimal? replenishmentSurplusQty;
        private HashSet<string> replenishmentLocIds;
        private decimal? exceedQty;
        /// <summary>
        /// The local exceedQty shadows the field and is returned before the subtraction. With 10
        /// unconfirmed at loc and a cache of 15, it returns 15 and leaves 5 cached. A second
        /// location with 8 unconfirmed then gets 5 and leaves 0. The storage processor's current
        /// stock-ups at loc are added on top.
        /// </summary>
        protected override decimal GetOtherUsedQty(string loc)
        {
            if (IsIgnoreUncompltedReplenishment) {
                return 0;
            }
            var uncompltedQty = storageProcessor.GetReplenishmentUnconfirmQty(loc, true);
            decimal exceedQty = 0m;
            if (uncompltedQty > 0) {
                exceedQty = GetExceedQty(loc);
                if (exceedQty > 0) {
                    if (exceedQty > uncompltedQty) {
                        SetExceedQty(exceedQty - uncompltedQty);
                    }
                    else {
                        SetExceedQty(0);
                    }
                }
                // Only the first location that has unconfirmed replenishment sets this value.
                if (replenishmentExceedQty == null) {
                    replenishmentExceedQty = exceedQty;
                }
                if (replenishmentLocIds == null) {
                    replenishmentLocIds = new HashSet<string>();
                }
                // Each location adds its unconfirmed quantity once, so repeated calls for the same
                // location don't inflate the total.
                if (!replenishmentLocIds.Contains(loc)) {
                    replenishmentLocIds.Add(loc);
                    replenishmentAllLocQty += uncompltedQty;
                }
            }
            if (storageProcessor.CurrentStockups.Count > 0) {
                exceedQty += storageProcessor.CurrentStockups.Where(n => n.LOC == loc).Sum(n => n.STOCKUP_QTY).GetValueOrDefault();
            }
            return exceedQty;
        }

        public override bool HasOtherUsedQty {
            get {
                // True whenever the storage processor holds any replenishment task.
                return storageProcessor.Replenishments.Count > 0;
            }
        }

        public string ExceedLoc {
            get {
                // Throws if PicLocs is null or empty; IsValid checks that it is not empty.
                return piceProcessor.PicLocs[0];
            }
        }

        protected override void GenerateExceed(WaveOrderStockupDetail item, vinventory inv, shipping_stockup_detail stockupDetail)
        {
            // The surplus is computed once, as all unconfirmed replenishment minus the first
            // exceed quantity, floored at zero. A line that fits inside the surplus uses it up and
            // makes no request. With 40 unconfirmed and an exceed of 15, the surplus is 25. A line
            // of 10 leaves 15 and is skipped, and a following line of 20 zeroes the surplus and is
            // requested in full.
            if (!IsIgnoreUncompltedReplenishment) {
                if (replenishmentSurplusQty == null) {
                    replenishmentSurplusQty = replenishmentAllLocQty - replenishmentExceedQty.GetValueOrDefault();
                    if (replenishmentSurplusQty < 0) {
                        replenishmentSurplusQty = 0;
                    }
                }
                if (stockupDetail.STOCKUP_QTY > replenishmentSurplusQty.GetValueOrDefault()) {
                    replenishmentSurplusQty = 0;
                }
                else if (replenishmentSurplusQty > 0) {
                    replenishmentSurplusQty = replenishmentSurplusQty - stockupDetail.STOCKUP_QTY.GetValueOrDefault();
                    return;
                }
            }
            // Stays null when no row of SkuReps has the first piece location, which can happen
            // when PicLocs came from GetConstraintLocsFunc.
            var skuRep = piceProcessor.SkuReps.FirstOrDefault(n => n.LOC == piceProcessor.PicLocs[0]);
            if (IsMegerExceeds) {
                var exg = Exceeds.FirstOrDefault(n=> n.Inv.LPN_ID == inv.LPN_ID 
                                                    && n.Inv.LOC == inv.LOC 
                                                    && n.SkuRep == skuRep
                                                    && IsSameTrackingStockupDetail(stockupDetail, n.Stockup));
                if (exg != null) {
                    exg.RepTaskQty += (stockupDetail.STOCKUP_QTY.GetValueOrDefault());
                    return;
                }
            }
            // A new high-priority request for the whole line quantity. Lot attributes are mapped
            // from the line, and the line is kept so later merges can compare tracking fields.
            Exceeds.Add(new ReplenishmentPreViewRequestDTO {
                ShippingOrderId = item.SHIPPING_ORDER_ID,
                LineId = item.LINE_ID,
                SkuRep = skuRep,
                RepTaskQty = stockupDetail.STOCKUP_QTY.GetValueOrDefault(),
                Priority = DTO.Enum.TaskPriority.High,
                Inv = new InvKey {
                    LPN_ID = inv.LPN_ID,
                    LOC = inv.LOC
                },
                Lot = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, LotAttributeDTO>(stockupDetail),
                Stockup = stockupDetail
            });
        }

        /// <summary>
        /// With no track fields any two lines match. Otherwise, the unique keys built from those
        /// fields must be equal.
        /// </summary>
        protected virtual bool IsSameTrackingStockupDetail(shipping_stockup_detail stockupDetail, shipping_stockup_detail stockupDetail2) {
            return trackFieldIds.Length == 0 || CommonMethod.GenerateUniqueKey(stockupDetail, trackFieldIds) == CommonMethod.GenerateUniqueKey(stockupDetail2, trackFieldIds);
        }
        #endregion
    }
}
