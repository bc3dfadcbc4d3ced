/*
 * Builds whole-case pick tasks from inventory in high-priority location usages, stepping through
 * the comma-separated usage setting one usage per loop round in the same way as the piece mode.
 * IsLoopEnd reports the list as finished once currLocUsage is cleared. Reset empties the list so
 * the next run rereads the setting.
 */
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using SCM.Contract.ConvertValue;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode
{
    public class CalculatorPickTaskInfoHighPriorityWholeCaseMode : CalculatorPickTaskInfoWholeCaseMode
    {
        /// <summary>
        /// Parsed usage list; null means the setting has not been read yet or was empty.
        /// </summary>
        List<string> highPriorityLocUsages = null;
        /// <summary>
        /// Usage the current round filters on; null marks both a failed IsValid and the end of the
        /// loop.
        /// </summary>
        string currLocUsage = null;

        public CalculatorPickTaskInfoHighPriorityWholeCaseMode(IWmsWorkContext unity) : base(unity) { }

        public override CalculatorGroup Group { get => CalculatorGroup.HighPriority; }
        public override bool IsFollowInvSortRule { get => false; }
        public override bool IsLoopGroup { get => true; }
        public override bool IsLoopEnd { get => string.IsNullOrEmpty(currLocUsage); }

        public override void Reset()
        {
            base.Reset();
            this.highPriorityLocUsages = null;
            this.currLocUsage = null;
        }
        protected override bool IsValid()
        {
            if (this.highPriorityLocUsages == null)
            {
                var hight = this.GetSettingValue("SYS-Garbetro-10006");
                if (!string.IsNullOrEmpty(hight))
                {
                    // Duplicates are dropped, so a usage listed twice is not visited twice.
                    this.highPriorityLocUsages = hight.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();
                    if (this.highPriorityLocUsages.Intersect(new string[] { "StorageLoc", "CaseLoc", "CasePieceLoc", "PieceLoc" }).Count() > 0)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("WavePickTask_CreateWavePickTaskStrategy_000030"));
                    }
                    this.currLocUsage = this.highPriorityLocUsages.First();
                }
            }
            else
            {
                var index = highPriorityLocUsages.IndexOf(this.currLocUsage);
                this.currLocUsage = null;
                // The last usage has no successor. With "A,B" and currLocUsage B, the index 1
                // equals Count - 1, so currLocUsage stays null and the loop ends.
                if (index >= 0 && index < this.highPriorityLocUsages.Count - 1)
                {
                    this.currLocUsage = this.highPriorityLocUsages[index + 1];
                }
            }
            return !string.IsNullOrEmpty(this.currLocUsage);
        }

        protected override bool IsValidInv(vinventory inv)
        {
            var loc = this.GetLoc(inv.LOC);
            decimal caseQty = 0;
            try
            {
                // Packs without a case quantity make GetCaseQty throw a BusinessException; such
                // inventory is excluded instead of failing the run.
                caseQty = this.GetCaseQty(inv.PACK_ID);
            }
            catch (Quantum.FrameWorkCore.ExceptionEx.BusinessException)
            {
                return false;
            }
            // At least one full case must be available: with a case quantity of 12, inventory
            // showing 12 available passes and 11 does not.
            return inv.AVAILABLE_QTY >= caseQty && loc.LOC_USAGE_SC.IsIn(new string[] { this.currLocUsage });
        }

        protected override List<vinventory> SortInvs(IEnumerable<vinventory> invs)
        {
            return this.DefaultSortInvs(invs);
        }

    }

}
