/*
 * Base class for providers that report, for one sku_replenishment rule, the inventory held in a
 * group of locations and the ids of those locations. Each subclass chooses the group key
 * (GetSkuGroup) and supplies a location-to-quantity dictionary (GetLocInvs). Init stores the rule
 * and clears the cached result. LocUsageGroupInv then builds the LocGroupInv on first read and
 * reuses it until the next Init.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inv.SkuReplenishmentDataProvide
{
    public abstract class SkuReplenishmentDataProvoideBase: ISkuReplenishmentDataProvoide
    {
        protected CrudRepositoryBase repo;
        protected sku_replenishment skuRep;
        private LocGroupInv locUsageGroupInv;
        protected bool isFilterStdReplenishment;

        /// <summary>
        /// Both read from skuRep, so they are only meaningful after Init.
        /// </summary>
        protected string OwnerId { get { return this.skuRep.OWNER_ID; } }
        protected string SkuId { get { return this.skuRep.SKU_ID; } }
        /// <summary>
        /// Lazily built, so GetLocInvs runs at most once per Init, however many times GetInvQty or
        /// GetLocIds are called.
        /// </summary>
        protected LocGroupInv LocUsageGroupInv
        {
            get
            {
                if (this.locUsageGroupInv == null)
                {
                    this.locUsageGroupInv = GetLocUsageGroupInv();
                }
                return this.locUsageGroupInv;
            }
        }
        public SkuReplenishmentDataProvoideBase(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo)
        {
            this.repo = repo;
        }


        public virtual void Init(sku_replenishment skuRep)
        {
            this.skuRep = skuRep;
            // Clearing the cache stops a newly initialized rule from reporting the previous rule's
            // quantities.
            Reset();
        }
        protected virtual void Reset()
        {
            this.locUsageGroupInv = null;
        }
        protected abstract string GetSkuGroup();
        protected abstract Dictionary<string, decimal> GetLocInvs();
        public decimal GetInvQty()
        {
            // A negative total is reported as zero. For example, {A: 5, B: -8} sums to -3 and
            // returns 0.
            return this.LocUsageGroupInv.InvQty < 0 ? 0 : this.LocUsageGroupInv.InvQty;
        }

        /// <summary>
        /// Returns the dictionary keys, so a location appears only if the subclass put it in
        /// GetLocInvs.
        /// </summary>
        public List<string> GetLocIds()
        {
            return this.LocUsageGroupInv.LocInvs.Keys.ToList();
        }
        private LocGroupInv GetLocUsageGroupInv()
        {
            var locInvs = GetLocInvs();
            var locUsageGroupInv = new LocGroupInv
            {
                Group = GetSkuGroup(),
                LocInvs = locInvs
            };
            return locUsageGroupInv;
        }

        protected class LocGroupInv
        {
            public string Group { get; set; }
            /// <summary>
            /// Recomputed from LocInvs on every read rather than stored.
            /// </summary>
            public decimal InvQty { get { return this.LocInvs.Values.Sum(); } }
            public Dictionary<string, decimal> LocInvs { get; set; }
        }
    }



}
