/*
 * Builds whole-case pick tasks that refill a case or case-piece location, using the replenishment
 * record chosen in IsValid to filter, sort and target inventory. It exposes that record through
 * SkuRep so the piece replenishment mode can tell whether both modes target the same location.
 * Each task it adds points at the record's location and tags its inventory with it.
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
    public class CalculatorPickTaskInfoExcceedRepPickWholeCaseMode : CalculatorPickTaskInfoWholeCaseMode
    {
        sku_replenishment skuRep;
        public CalculatorPickTaskInfoExcceedRepPickWholeCaseMode(IWmsWorkContext unity) : base(unity) { }
        public override CalculatorGroup Group { get => CalculatorGroup.WholeLpnRep; }
        public override bool IsFollowInvSortRule { get => false; }
        public sku_replenishment SkuRep { get => skuRep; }

        protected override bool IsValid()
        {
            if (!"Y".Equals(this.Template.IS_REPLENISHMENT) || string.IsNullOrEmpty(this.Template.REPLENISHMENT_TEMPLATE_ID)) return false;
            var b = this.SkuReplenishments.Count > 0;
            if (b)
            {
                // The first record targeting CasePieceLoc or CaseLoc wins; FirstOrDefault sets
                // skuRep to null when no record matches, and SkuRep then returns null.
                this.skuRep = this.SkuReplenishments.FirstOrDefault(n => n.TO_LOC_USAGE.IsIn(new string[] { "CasePieceLoc", "CaseLoc" }));
                b = this.skuRep != null && !string.IsNullOrEmpty(this.skuRep.LOC);
            }
            return b;
        }

        protected override bool IsValidInv(vinventory inv)
        {
            return IsValidRepInv(inv, skuRep);
        }

        public override void Calculator(vinventory inv)
        {
            // Inventory is skipped silently when its pack has no case quantity (GetCaseQty throws
            // a BusinessException) or when it holds less than one full case. For example, a case
            // quantity of 24 with 20 available never reaches the base calculation.
            decimal caseQty = 0;
            try
            {
                caseQty = this.GetCaseQty(inv.PACK_ID);
            }
            catch (Quantum.FrameWorkCore.ExceptionEx.BusinessException)
            {
                return;
            }
            if (inv.AVAILABLE_QTY < caseQty) return;
            base.Calculator(inv);
        }


        protected override WavePickTaskInfo AddWholeCasePickTaskToWaitList(WavePickTaskWaitingList wait, vinventory inv, decimal packQty, string taskId = null, WavePickTaskMode? wavePickTaskMode = null)
        {
            var r = base.AddWholeCasePickTaskToWaitList(wait, inv, packQty, taskId);
            r.SkuRep = this.skuRep;
            r.ToLoc = this.skuRep.LOC;
            r.Loc = this.GetLoc(r.ToLoc);
            this.AddInvNotAllUse(r.ToLoc, inv);
            return r;
        }
        protected override List<vinventory> SortInvs(IEnumerable<vinventory> invs)
        {
            // Passes false as SortRepInvs' third argument, where the piece mode passes whether a
            // case record exists.
            return SortRepInvs(invs, this.skuRep, false);
        }

        protected override bool IsInvNotAllowUsed(vinventory inv)
        {
            // Same rule as the piece mode: only inventory tagged for a different location than
            // skuRep's is blocked.
            return InvNotAllowUsedMap != null && InvNotAllowUsedMap.ContainsKey(inv) && this.InvNotAllowUsedMap[inv] != this.skuRep.LOC;
        }
    }
}
