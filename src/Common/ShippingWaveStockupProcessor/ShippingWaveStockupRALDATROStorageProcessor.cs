/*
 * Storage step of the RALDATRO chain. It draws from inventory at any location with positive
 * available quantity, limits distribution to whole pallets, and rejects rows whose computed
 * available quantity differs from their own. Unconfirmed replenishment leaving a location for a
 * non-storage location counts as used there. Used stock-ups are counted only at storage locations,
 * which are loaded from the repository unless supplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Consts;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor
{
    public class ShippingWaveStockupRALDATROStorageProcessor: ShippingWaveStockupAbstractProcessor
    {
        private List<string> storgLocs;
        /// <summary>
        /// When not supplied, every location with LOC_USAGE_SC "StorageLoc" is loaded once. Setting
        /// a non-null list pins it, so Reset keeps it.
        /// </summary>
        public List<string> StorgLocs {
            get {
                if (storgLocs == null) {
                    storgLocs = repo.GetQueryableByQuery<location>(n=>n.LOC_USAGE_SC == "StorageLoc", false).Select(n => n.LOC).ToList();
                }
                return storgLocs;
            }
            set {
                if (value != null) {
                    setStorgeLocs = true;
                }
                storgLocs = value;
            }
        }

        private List<replenishment> replenishments;
        public List<replenishment> Replenishments {
            get {
                return replenishments;
            }
            set {
                replenishments = value;
            }
        }

        protected override InvAvailableQty GetInvs(ref bool isInvAvail)
        {
            var rst = base.GetInvs(ref isInvAvail);
            // An inventory row counts as available only while the computed quantity equals its own
            // AVAILABLE_QTY, so rows already partly used are left out.
            if (rst != null && rst.AvailableQty != rst.Inv.AVAILABLE_QTY) {
                isInvAvail = false;
            }
            return rst;
        }

        public ShippingWaveStockupRALDATROStorageProcessor(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo,
                                               wave_template template,
                                               List<string> trackFields,
                                               Dictionary<string, decimal> lineIdMap)
            : base(repo, template, trackFields, lineIdMap)
        {
            replenishmentFilterLocIds = new Dictionary<string, decimal>();
        }

        protected override List<vinventory> FliterInv(WaveOrderStockupDetail item, List<vinventory> invs)
        {
            // Unlike the used-stock-up filter, this one accepts any location.
            return invs.Where(s => s.AVAILABLE_QTY > 0).ToList();
        }

        protected override bool IsValid(WaveOrderStockupDetail item)
        {
            return true;
        }
        
        protected override List<StockupUsedInfo> FilterUsedStockup(List<StockupUsedInfo> usedStockupInfo) {
            return usedStockupInfo.Where(n => StorgLocs.Contains(n.LOC)).ToList();
        }
        
        private bool setStorgeLocs;

        protected override void Reset()
        {
            // Only a loaded list is dropped, so the next SKU reloads it; a supplied list survives.
            if (!setStorgeLocs) {
                storgLocs = null;
            }
            base.Reset();
        }

        protected override decimal GetVaildTotalDistributeQty(WaveOrderStockupDetail item)
        {
            // A PALLET_QTY of 0 is written back to the item as 1. The result is rounded down to
            // whole pallets: 250 with a pallet of 100 gives 200, and 2.5 with a pallet of 1 gives
            // 2.
            var cartonQty = 1;
            item.PALLET_QTY = item.PALLET_QTY == 0 ? cartonQty : item.PALLET_QTY;
            return CommonMethod.GetDecValue(Math.Floor(CommonMethod.GetDecValue(item.DISTRIBUTE_QTY / item.PALLET_QTY)) * item.PALLET_QTY);
        }

        private Dictionary<string, decimal> replenishmentFilterLocIds;
        /// <summary>
        /// Sums REP_TASK_QTY of replenishments from loc to non-storage locations. With canDuplicate
        /// false, the first call records the sum and later calls for loc return 0. With true, it
        /// neither checks nor records. Replenishments must be non-null; the builders default it to
        /// an empty list.
        /// </summary>
        public decimal GetReplenishmentUnconfirmQty(string loc, bool canDuplicate) {
            if (replenishments.Count == 0) {
                return 0;
            }
            if (!canDuplicate && replenishmentFilterLocIds.ContainsKey(loc)) {
                return 0;
            }
            var r = replenishments.Where(n => n.FROM_LOC == loc && !StorgLocs.Contains(n.TO_LOC)).Sum(n => n.REP_TASK_QTY).GetValueOrDefault();
            if (!canDuplicate) {
                replenishmentFilterLocIds.Add(loc, r);
            }
            return r;
        }

        /// <summary>
        /// Returns a sum only for locations already queried with canDuplicate false, otherwise 0.
        /// </summary>
        public decimal GetReplenishmentUnconfirmQtyStorageUsed(string loc) {
            if (!replenishmentFilterLocIds.ContainsKey(loc)) {
                return 0;
            }
            return replenishmentFilterLocIds[loc];
        }

        #region for replenishment
        protected override decimal GetOtherUsedQty(string loc)
        {
            if (IsIgnoreUncompltedReplenishment) {
                return 0;
            }
            // canDuplicate true counts loc on every call without recording it.
            return GetReplenishmentUnconfirmQty(loc, true);
        }

        public override bool HasOtherUsedQty {
            get {
                return replenishments.Count > 0;
            }
        }
        #endregion
    }
}
