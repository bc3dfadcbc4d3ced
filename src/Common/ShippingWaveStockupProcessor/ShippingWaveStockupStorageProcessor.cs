/*
 * Restricts wave stock-up to storage locations and whole pallets by overriding hooks of the base
 * processor's allocation flow. The storage location list is loaded lazily from locations whose
 * usage code is "StorageLoc", unless a caller assigns one. Reset discards only the lazily loaded
 * list. Pending replenishment tasks that move stock out of a location to a non-storage location
 * count as other usage of that location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor
{
    public class ShippingWaveStockupStorageProcessor : ShippingWaveStockupAbstractProcessor
    {
        #region 变量
        /// <summary>
        /// Cached storage location codes; null makes the StorgLocs getter query them again.
        /// </summary>
        private List<string> storgLocs;

        private List<replenishment> replenishments;

        /// <summary>
        /// Replenishment quantity recorded per location by non-duplicate calls, so each location is
        /// counted once for the life of this processor; Reset does not clear it.
        /// </summary>
        private Dictionary<string, decimal> replenishmentFilterLocIds;

        /// <summary>
        /// 是否赋值storgeLocs
        /// </summary>
        private bool setStorgeLocs;
        #endregion

        #region 属性
        public List<string> StorgLocs
        {
            get
            {
                if (storgLocs == null)
                {
                    storgLocs = repo.GetQueryableByQuery<location>(n => n.LOC_USAGE_SC == "StorageLoc", false).Select(n => n.LOC).ToList();
                }

                return storgLocs;
            }
            set
            {
                if (value != null)
                {
                    // Marks the list as caller-owned so Reset keeps it; assigning null leaves the
                    // flag unchanged, so the getter reloads instead.
                    setStorgeLocs = true;
                }

                storgLocs = value;
            }
        }

        public List<replenishment> Replenishments
        {
            get => replenishments;
            set => replenishments = value;
        }
        #endregion


        protected override InvAvailableQty GetInvs(ref bool isInvAvail)
        {
            InvAvailableQty inv = base.GetInvs(ref isInvAvail);

            if (inv != null)
            {
                decimal availQty = inv.AvailableQty;
                decimal? invAvailQty = inv.Inv.AVAILABLE_QTY;
                // Treats the inventory as unavailable when the base-computed available quantity
                // differs from the row's stored AVAILABLE_QTY, or when that stored value is null.
                if (availQty != invAvailQty.GetValueOrDefault() || !invAvailQty.HasValue)
                {
                    isInvAvail = false;
                }
            }

            return inv;
        }

        public ShippingWaveStockupStorageProcessor(CrudRepositoryBase repo,
            wave_template template,
            List<string> trackFields,
            Dictionary<string, decimal> lineIdMap) : base(repo, template, trackFields, lineIdMap)
        {
            replenishmentFilterLocIds = new Dictionary<string, decimal>();
        }

        protected override List<vinventory> FliterInv(WaveOrderStockupDetail item, List<vinventory> invs)
        {
            // Keeps only rows holding exactly one pallet in a storage location; for example, with
            // a pallet quantity of 48, a row with 48 available stays, but rows with 47 or 96 are
            // dropped.
            return invs
                .Where(s => s.AVAILABLE_QTY > 0
                            && s.AVAILABLE_QTY == item.PALLET_QTY &&
                            StorgLocs.Contains(s.LOC)).ToList();
        }

        protected override bool IsValid(WaveOrderStockupDetail item)
        {
            if ("Y".Equals(template.IS_STOCKUP_STORAGE))
            {
                // Items need at least one full pallet to distribute, and a positive pallet size,
                // which also keeps the division in GetVaildTotalDistributeQty away from zero.
                return item.DISTRIBUTE_QTY >= item.PALLET_QTY && item.PALLET_QTY > 0;
            }

            return false;
        }

        protected override List<ShippingWaveStockupModeStrategy.StockupUsedInfo> FilterUsedStockup(
            List<ShippingWaveStockupModeStrategy.StockupUsedInfo> usedStockupInfo)
        {
            return usedStockupInfo.Where(n => StorgLocs.Contains(n.LOC)).ToList();
        }

        protected override void Reset()
        {
            if (!setStorgeLocs)
            {
                storgLocs = null;
            }

            base.Reset();
        }

        protected override decimal GetVaildTotalDistributeQty(WaveOrderStockupDetail item)
        {
            // Rounds down to whole pallets: distributing 25 with a pallet of 10 gives floor(2.5) =
            // 2, so 20 is returned.
            decimal qty = Math.Floor(CommonMethod.GetDecValue(item.DISTRIBUTE_QTY / item.PALLET_QTY));
            return CommonMethod.GetDecValue(qty * item.PALLET_QTY);
        }


        /// <summary>
        /// Sums unconfirmed task quantity leaving loc for non-storage locations. With canDuplicate
        /// false, the first call records the sum and later calls for the same loc return zero, so
        /// that quantity is deducted only once.
        /// </summary>
        public decimal GetReplenishmentUnconfirmQty(string loc, bool canDuplicate)
        {
            if (replenishments.Count == 0)
            {
                return decimal.Zero;
            }

            if (!canDuplicate && replenishmentFilterLocIds.ContainsKey(loc))
            {
                return decimal.Zero;
            }

            decimal fq = replenishments.Where(n => n.FROM_LOC == loc && !StorgLocs.Contains(n.TO_LOC))
                .Sum(n => n.REP_TASK_QTY).GetValueOrDefault();

            if (!canDuplicate)
            {
                replenishmentFilterLocIds.Add(loc, fq);
            }

            return fq;
        }

        /// <summary>
        /// Returns the amount recorded for loc by a non-duplicate call, or zero if none was
        /// recorded.
        /// </summary>
        public decimal GetReplenishmentUnconfirmQtyStorageUsed(string loc)
        {
            if (!replenishmentFilterLocIds.ContainsKey(loc))
            {
                return decimal.Zero;
            }

            return replenishmentFilterLocIds[loc];
        }

        protected override decimal GetOtherUsedQty(string loc)
        {
            if (IsIgnoreUncompltedReplenishment)
            {
                return decimal.Zero;
            }

            // Counts the replenishment on every call, without recording it in the per-location
            // map.
            return GetReplenishmentUnconfirmQty(loc, true);
        }

        public override bool HasOtherUsedQty => replenishments.Count > 0;
    }
}
