/*
 * Holds back inventory already claimed by unconfirmed replenishment tasks, so rows passed to
 * HoldAvalilableQty show only the quantity those tasks leave free. Init files each task's quantity
 * under its SKU and source location as a hold record that carries its LPN and lot key.
 * HoldAvalilableQty spends those holds against the rows in list order and then restores every hold
 * it touched, so each call starts from the full task quantities. Get returns the stored tasks for
 * one SKU.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Setup.AttrExpand;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Setup;
namespace SCM.WMS7.Service.Inv.UnholdInventory
{
    public class UnconfirmReplenishmentInventory : IUnholdInventory
    {
        /// <summary>
        /// Keyed by SKU_ID, then FROM_LOC, then the list of hold records filed there.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<LotAttributeHoldInvAvailableQty>>> holdInvs;
        private List<replenishment> replenishments;
        public UnconfirmReplenishmentInventory()
        {
            this.replenishments = new List<replenishment>();
        }
        public void Init(List<replenishment> replenishments)
        {
            foreach (var n in replenishments)
            {
                this.Init(n);
            }
        }
        public void Init(replenishment replenishment)
        {
            if (this.holdInvs == null)
            {
                this.holdInvs = new Dictionary<string, Dictionary<string, List<LotAttributeHoldInvAvailableQty>>>();
            }
            if (!this.holdInvs.ContainsKey(replenishment.SKU_ID))
            {
                this.holdInvs.Add(replenishment.SKU_ID, new Dictionary<string, List<LotAttributeHoldInvAvailableQty>>());
            }
            if (!this.holdInvs[replenishment.SKU_ID].ContainsKey(replenishment.FROM_LOC))
            {
                this.holdInvs[replenishment.SKU_ID].Add(replenishment.FROM_LOC, new List<LotAttributeHoldInvAvailableQty>());
            }
            // STOCKUP_DIFFERENT_FIELD holds comma-separated field names that are left out of lot
            // matching.
            var excludeFields = string.IsNullOrEmpty(replenishment.STOCKUP_DIFFERENT_FIELD) ? new List<string>() : replenishment.STOCKUP_DIFFERENT_FIELD.Split(',').ToList();
            // The lot fields are the ones GetValueFields returns from the lot attribute edit
            // properties, minus the excluded names.
            var lotFields = replenishment.GetValueFields(false, typeof(LotAttributeEditDTO).GetProperties().Where(n => !excludeFields.Contains(n.Name)).Select(n => n.Name).ToArray());
            // Both quantities start at REP_TASK_QTY, or at 0 when it is null.
            var holdInvAvailableQty = new LotAttributeHoldInvAvailableQty()
            {
                LpnId = replenishment.FROM_LPN_ID,
                LotFields = lotFields,
                UniqueKey = lotFields.Count > 0 ? CommonMethod.GenerateUniqueKey(replenishment, lotFields.ToArray()) : null,
                OrgAvailableQty = replenishment.REP_TASK_QTY.GetValueOrDefault(),
                AvailableQty = replenishment.REP_TASK_QTY.GetValueOrDefault()
            };
            this.holdInvs[replenishment.SKU_ID][replenishment.FROM_LOC].Add(holdInvAvailableQty);
            this.replenishments.Add(replenishment);
        }
        public List<replenishment> Get(string skuId)
        {
            return this.replenishments.Where(n => n.SKU_ID == skuId).ToList();
        }
        private List<LotAttributeHoldInvAvailableQty> GetLotAttributeHoldInvAvailableQtys(vinventory inv)
        {
            // A row whose SKU or location has no tasks gets no holds.
            if (!this.holdInvs.ContainsKey(inv.SKU_ID) || !this.holdInvs[inv.SKU_ID].ContainsKey(inv.LOC))
            {
                return new List<LotAttributeHoldInvAvailableQty>();
            }
            List <LotAttributeHoldInvAvailableQty> overhauLotAttributeHoldInvAvailableQtys = null;
            // A row with a real LPN first uses holds of the same LPN that still have quantity;
            // only when there are none does it fall back to lot matching.
            if (!string.IsNullOrEmpty(inv.LPN_ID.GetRealString()))
            {
                overhauLotAttributeHoldInvAvailableQtys = this.holdInvs[inv.SKU_ID][inv.LOC].Where(n=>n.AvailableQty > 0 && n.LpnId == inv.LPN_ID).ToList();
                if (overhauLotAttributeHoldInvAvailableQtys.Count > 0)
                {
                    return overhauLotAttributeHoldInvAvailableQtys;
                }
            }
            // A hold with no UniqueKey matches any lot; otherwise the row's lot fields must match
            // the task's.
            overhauLotAttributeHoldInvAvailableQtys = this.holdInvs[inv.SKU_ID][inv.LOC].Where(n => n.AvailableQty > 0 && (string.IsNullOrEmpty(n.UniqueKey) || n.UniqueKey == CommonMethod.GenerateUniqueKey(inv, n.LotFields.ToArray()))).ToList();
            return overhauLotAttributeHoldInvAvailableQtys;
        }
        public List<vinventory> HoldAvalilableQty(List<vinventory> invs)
        {
            // Without any Init call the rows come back unchanged.
            if(this.holdInvs == null)
            {
                return invs;
            }
            // Holds touched during this call are collected so they can be restored at the end.
            var addAvailableQty = new HashSet<LotAttributeHoldInvAvailableQty>();
            foreach (var inv in invs)
            {
                var overHoldInvAvailableQtys = this.GetLotAttributeHoldInvAvailableQtys(inv);
                var availableQty = inv.AVAILABLE_QTY.GetValueOrDefault();
                foreach (var overHoldInvAvailableQty in overHoldInvAvailableQtys)
                {
                    // Example: a hold of 10 and rows with 6 and then 7 available leave the first
                    // row at 0 and the hold at 4, then the second row at 3.
                    var abatementQty = Math.Min(availableQty, overHoldInvAvailableQty.AvailableQty);
                    overHoldInvAvailableQty.AvailableQty -= abatementQty;
                    availableQty -= abatementQty;
                    addAvailableQty.Add(overHoldInvAvailableQty);
                    if (availableQty == 0)
                    {
                        break;
                    }
                }
                // A null AVAILABLE_QTY is written back as 0.
                inv.AVAILABLE_QTY = availableQty;
            }
            //重置
            this.ResetAvailableQty(addAvailableQty);
            return invs;
        }
        private void ResetAvailableQty(IEnumerable<LotAttributeHoldInvAvailableQty> invAvailableQty)
        {
            foreach (var n in invAvailableQty)
            {
                n.AvailableQty = n.OrgAvailableQty;
            }
        }
    }
    /// <summary>
    /// Hold record for one replenishment task: AvailableQty is the remainder while one
    /// HoldAvalilableQty call runs, and OrgAvailableQty is the task quantity it is restored to.
    /// </summary>
    public class LotAttributeHoldInvAvailableQty
    {
        public List<string> LotFields { get; set; }
        public string LpnId { get; set; }
        public string UniqueKey { get; set; }
        public decimal AvailableQty { get; set; }
        public decimal OrgAvailableQty { get; set; }
    }
}
