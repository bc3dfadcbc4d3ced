/*
 * Case-pick calculator that fills waiting-list shortfalls in whole cases from inventory rows on
 * case or case-piece locations. A row qualifies only if its pack has a readable case quantity and
 * it holds at least one full case. Calculator then adds one case-sized task per pass while both
 * the item's shortfall and the row's stock are at least one case.
 */
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Other;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode
{
    public class CalculatorPickTaskInfoWholeCaseMode : CalculatorPickTaskInfoModeAbstrator
    {
        public CalculatorPickTaskInfoWholeCaseMode(IWmsWorkContext unity) : base(unity)
        {
        }

        public override CalculatorGroup Group
        {
            get
            {
                return CalculatorGroup.WholeCase;
            }
        }
        /// <summary>
        /// Rows are taken in the order set by the inventory sort rule.
        /// </summary>
        public override bool IsFollowInvSortRule
        {
            get
            {
                return true;
            }
        }
        protected override WavePickTaskMode Mode
        {
            get
            {
                return WavePickTaskMode.CasePick;
            }
        }

        protected override bool IsValid()
        {
            // Case picking is turned off when distribution is by piece.
            return !IsDistributionByPieceCase;
        }

        protected override bool IsValidInv(vinventory inv)
        {
            var loc = GetLoc(inv.LOC);
            var packQty = 0m;
            // A pack whose case quantity cannot be read raises BusinessException; the row is then
            // rejected, not treated as an error.
            try
            {
                packQty = GetCaseQty(inv.PACK_ID);
            }
            catch (BusinessException)
            {
                return false;
            }

            // Needs at least one full case in stock: with a case quantity of 12, a row holding 11
            // is rejected.
            return inv.AVAILABLE_QTY >= packQty && loc.LOC_USAGE_SC.IsIn("CaseLoc", "CasePieceLoc");
        }

        protected override List<vinventory> SortInvs(IEnumerable<vinventory> invs)
        {
            return DefaultSortInvs(invs);
        }

        public override void Calculator(vinventory inv)
        {
	        var availableQty = inv.AVAILABLE_QTY ?? 0;
            var packQty = GetCaseQty(inv.PACK_ID);
            foreach (var waitItem in new List<WavePickTaskWaitingList>(waitList))
            {
                // Items flagged IsEA are skipped because this mode only creates whole-case tasks.
                if (waitItem.IsEA)
                {
                    continue;
                }
                // One case per pass: with a case of 12, a shortfall of 30 and 40 available, a pass
                // runs only while both values stay at or above 12.
                while (waitItem.SUPLURE_QTY >= packQty && inv.AVAILABLE_QTY >= packQty)
                {
                    AddWholeCasePickTaskToWaitList(waitItem, inv, packQty);
                    CalcWaitListCompleted(waitItem);
                }
                // Once the row holds less than one case, no later waiting item can use it either.
                if (inv.AVAILABLE_QTY < packQty)
                {
                    break;
                }
            }
        }
    }
}
