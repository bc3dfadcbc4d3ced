/*
 * Piece-pick calculator that fills waiting-list shortfalls from inventory rows on piece or
 * case-piece locations. Each valid row is split across the waiting items in order, taking the
 * smaller of the shortfall and the row's available quantity each time.
 */
using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Other;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode
{
    public class CalculatorPickTaskInfoPieceMode : CalculatorPickTaskInfoModeAbstrator
    {
        public CalculatorPickTaskInfoPieceMode(IWmsWorkContext unity) : base(unity)
        {
        }

        public override CalculatorGroup Group
        {
            get
            {
                return CalculatorGroup.Piece;
            }
        }

        protected override WavePickTaskMode Mode
        {
            get
            {
                return WavePickTaskMode.PiecePick;
            }
        }

        /// <summary>
        /// A row qualifies only if it has stock left and its location usage is PieceLoc or
        /// CasePieceLoc, so pure case locations are never used for piece picks.
        /// </summary>
        protected override bool IsValidInv(vinventory inv)
        {
            var loc = GetLoc(inv.LOC);
            return inv.AVAILABLE_QTY > 0 && loc.LOC_USAGE_SC.IsIn("PieceLoc", "CasePieceLoc");
        }

        protected override List<vinventory> SortInvs(IEnumerable<vinventory> invs)
        {
            return DefaultSortInvs(invs);
        }

        public override void Calculator(vinventory inv)
        {
            var availableQty = inv.AVAILABLE_QTY ?? 0;
            // Iterates a copy so that changes made to waitList while tasks are added do not
            // disturb the enumeration.
            foreach (var waitItem in new List<WavePickTaskWaitingList>(waitList))
            {
                decimal tmpQty = 0;
                // The task quantity is the smaller of shortfall and stock: with shortfall 7 and 5
                // available the task takes 5, with shortfall 3 it takes 3.
                if (waitItem.SUPLURE_QTY >= inv.AVAILABLE_QTY)
                {
                    tmpQty = inv.AVAILABLE_QTY ?? 0;
                }
                else
                {
                    tmpQty = waitItem.SUPLURE_QTY;
                }

                AddPiecePickTaskToWaitList(waitItem, inv, tmpQty);
                CalcWaitListCompleted(waitItem);
                // Once this row reads zero available after a task, the remaining waiting items are
                // left for later rows.
                if (inv.AVAILABLE_QTY == 0)
                {
                    break;
                }
            }
        }

        protected override bool IsValid()
        {
            // Piece picking is turned off when distribution is by whole case.
            return !IsDistributionByWholeCase;
        }
    }
}
