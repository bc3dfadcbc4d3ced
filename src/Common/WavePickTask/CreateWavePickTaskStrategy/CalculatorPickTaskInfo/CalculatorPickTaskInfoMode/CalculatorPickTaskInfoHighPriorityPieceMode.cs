/*
 * Builds piece pick tasks from inventory in high-priority location usages, handling one usage per
 * loop round. The usages come from a comma-separated setting. Each IsValid call advances to the
 * next usage, IsLoopEnd turns true once the list is used up, and Reset restarts the sequence.
 */
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using SCM.Contract.ConvertValue;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode
{
    public class CalculatorPickTaskInfoHighPriorityPieceMode : CalculatorPickTaskInfoPieceMode
    {
        /// <summary>
        /// Null until the setting is first read. It stays null when the setting is empty, so every
        /// IsValid call then rereads the setting and returns false.
        /// </summary>
        List<string> highPriorityLocUsages = null;
        string currLocUsage = null;
        public CalculatorPickTaskInfoHighPriorityPieceMode(IWmsWorkContext unity) : base(unity) { }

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
                // Example: a setting of "A,B,A" yields A and B. The first call picks A and the
                // next picks B; the third finds B last, clears currLocUsage and returns false.
                var hight = this.GetSettingValue("SYS-Garbetro-10006");
                if (!string.IsNullOrEmpty(hight))
                {
                    this.highPriorityLocUsages = hight.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();
                    // Listing any of the standard storage, case or piece usages throws a
                    // BusinessException, so the setting may name only other usages.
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
                // IndexOf gives -1 for a null currLocUsage, so once the end is reached, further
                // calls keep returning false until Reset.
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
            // Only inventory with stock above zero, held in a location of the current usage,
            // counts.
            return inv.AVAILABLE_QTY > 0 && loc.LOC_USAGE_SC.IsIn(new string[] { this.currLocUsage });
        }

        protected override List<vinventory> SortInvs(IEnumerable<vinventory> invs)
        {
            return this.DefaultSortInvs(invs);
        }
    }
}
