/*
 * Builds piece pick tasks that refill a piece or case-piece location from the SKU's replenishment
 * records. It works alongside the whole-case replenishment mode passed in through SetCaseRepMode.
 * IsValid picks the target record, IsValidInv and SortInvs choose the source inventory, and each
 * added task is pointed at that record's location while its inventory is tagged for it.
 * SetCaseRepMode must run before SortInvs, which reads the case mode's record.
 */
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using SCM.Contract.ConvertValue;
using SCM.Contract.Message;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode
{
    public class CalculatorPickTaskInfoExcceedRepPickPieceCaseMode : CalculatorPickTaskInfoPieceMode
    {
        /// <summary>
        /// Whole-case mode whose replenishment record decides whether this mode shares the case
        /// mode's inventory list or takes inventory over from it.
        /// </summary>
        CalculatorPickTaskInfoExcceedRepPickWholeCaseMode caseRepMode;
        sku_replenishment skuRep;

        public CalculatorPickTaskInfoExcceedRepPickPieceCaseMode(IWmsWorkContext unity) : base(unity) { }

        public void SetCaseRepMode(CalculatorPickTaskInfoExcceedRepPickWholeCaseMode caseRepMode)
        {
            this.caseRepMode = caseRepMode;
        }

        public override CalculatorGroup Group { get => CalculatorGroup.PieceRep; }
        public override bool IsFollowInvSortRule { get => false; }

        protected override bool IsValid()
        {
            // Only templates flagged for replenishment and naming a replenishment template
            // qualify. The first record targeting CasePieceLoc or PieceLoc becomes skuRep, and a
            // record without a LOC also rejects the mode.
            if (!"Y".Equals(this.Template.IS_REPLENISHMENT) || string.IsNullOrEmpty(this.Template.REPLENISHMENT_TEMPLATE_ID)) return false;
            var b = this.SkuReplenishments.Count > 0;
            if (b)
            {
                this.skuRep = this.SkuReplenishments.FirstOrDefault(n => n.TO_LOC_USAGE.IsIn(new string[] { "CasePieceLoc", "PieceLoc" }));
                b = this.skuRep != null && !string.IsNullOrEmpty(this.skuRep.LOC);
            }
            return b;
        }

        protected override bool IsValidInv(vinventory inv)
        {
            return IsValidRepInv(inv, skuRep);
        }

        protected override WavePickTaskInfo AddPiecePickTaskToWaitList(WavePickTaskWaitingList wait, vinventory inv, decimal taskQty, string taskId = null, WavePickTaskMode? wavePickTaskMode = null)
        {
            // The base task is redirected: ToLoc becomes the replenishment location and Loc
            // becomes that location's data. The inventory is then tagged with ToLoc, so modes
            // serving other locations treat it as not allowed.
            var r = base.AddPiecePickTaskToWaitList(wait, inv, taskQty, taskId);
            r.SkuRep = this.skuRep;
            r.ToLoc = this.skuRep.LOC;
            r.Loc = this.GetLoc(r.ToLoc);
            this.AddInvNotAllUse(r.ToLoc, inv);
            return r;
        }

        protected override List<vinventory> SortInvs(IEnumerable<vinventory> invs)
        {
            // When the case mode found no record, or both modes refill the same location,
            // inventory is sorted normally and SortRepInvs is told whether a case record exists.
            if (this.caseRepMode.SkuRep == null || this.skuRep.LOC == this.caseRepMode.SkuRep.LOC) return this.SortRepInvs(invs, skuRep, this.caseRepMode.SkuRep != null);
            // Otherwise this mode takes the case location's inventory that is not reserved for
            // another location and moves it under its own location key, copying the case record's
            // rotation rule group with it. If nothing usable is left, it returns an empty list.
            if (this.RepInvs.ContainsKey(caseRepMode.SkuRep.LOC))
            {
                var linvs = this.RepInvs[caseRepMode.SkuRep.LOC].Where(n => !this.IsInvNotAllowUsed(n)).ToList();
                if (linvs.Count > 0)
                {
                    this.RepInvs[caseRepMode.SkuRep.LOC].RemoveAll(linvs);
                    this.RepInvs.Add(this.skuRep.LOC, linvs);
                    if (this.SkuRepRotationRuleIdGroup.ContainsKey(caseRepMode.SkuRep))
                    {
                        this.SkuRepRotationRuleIdGroup.Add(this.skuRep, this.SkuRepRotationRuleIdGroup[caseRepMode.SkuRep]);
                    }
                    return linvs;
                }
            }
            return new List<vinventory>();
        }

        protected override bool IsInvNotAllowUsed(vinventory inv)
        {
            // Inventory is blocked only when it was tagged for a location other than skuRep's;
            // untagged inventory, or inventory tagged with this location, stays usable.
            return InvNotAllowUsedMap != null && InvNotAllowUsedMap.ContainsKey(inv) && this.InvNotAllowUsedMap[inv] != this.skuRep.LOC;
        }
    }
}
