/*
 * Piece-pick calculator that uses no stock rows and instead covers waiting-list shortfalls with
 * quantities from uncompleted replenishments. A processor must be injected through
 * SetRepUncompletedProcessor before use; without it IsValid is false and CalculatorNoInv does
 * nothing. Init points the processor at the current SKU and limits destinations to piece or
 * case-piece locations. CalculatorNoInv then draws replenishment quantities per waiting item and
 * turns each one into a piece task. The AddPiecePickTaskToWaitList override sends each task to the
 * replenishment's destination location.
 */
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Other;
using SCM.WMS7.Service.Common.Processor.Replenishment;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode
{
    /// <summary>
    /// 未完成补货-拆跺模式
    /// </summary>
    public class CalculatorPickTaskInfoUncompletedRepPieceMode : CalculatorPickTaskInfoModeAbstrator
    {
        /// <summary>
        /// Source of replenishment quantities and of the Replenishment record tied to every task
        /// this mode creates.
        /// </summary>
        private UncompletedProcessor repUncompletedProcessor;

        /// <summary>
        /// 设置补货后-拆零处理器
        /// </summary>
        /// <param name="repUncompletedProcessor"></param>
        public void SetRepUncompletedProcessor(UncompletedProcessor repUncompletedProcessor)
        {
            this.repUncompletedProcessor = repUncompletedProcessor;
        }


        public CalculatorPickTaskInfoUncompletedRepPieceMode(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override WavePickTaskMode Mode => WavePickTaskMode.PiecePick;

        public override CalculatorGroup Group
        {
            get
            {
                return CalculatorGroup.PieceUncompletedRep;
            }
        }

        protected override bool IsNoUsedInv => true;

        /// <summary>
        /// This mode takes no stock rows (IsNoUsedInv): its tasks come from uncompleted
        /// replenishments in CalculatorNoInv, so no row is valid and none is calculated.
        /// </summary>
        protected override bool IsValidInv(vinventory inv) => false;

        public override void Calculator(vinventory inv)
        {
        }

        public override bool IsFollowInvSortRule => false;

        /// <summary>
        /// base.Init runs first so SkuId is set before the processor is pointed at that SKU.
        /// </summary>
        public override void Init()
        {
            base.Init();
            if (repUncompletedProcessor != null)
            {
                repUncompletedProcessor.SetCurrentSku(SkuId);
                // Only replenishments whose destination location usage contains CasePieceLoc or
                // PieceLoc are offered to this piece mode.
                repUncompletedProcessor.SetToLocCondition(new QueryModel()
                {
                    Items = new List<ConditionItem>()
                    {
                        new ConditionItem()
                        {
                            Field = nameof(location.LOC_USAGE_SC),
                            Method = QueryMethod.Contains,
                            Value = new string[] {nameof(location.LOC_USAGE.CasePieceLoc), nameof(location.LOC_USAGE.PieceLoc)}
                        },
                    },
                });
            }
        }

        protected override bool IsValid()
        {
            return repUncompletedProcessor != null;
        }

        protected override void CalculatorNoInv()
        {
            if (repUncompletedProcessor == null)
            {
                return;
            }

            foreach (var waitItem in new List<WavePickTaskWaitingList>(waitList))
            {
                // Keeps drawing from replenishments until the shortfall is covered or the
                // processor returns nothing, which ends the loop for this item.
                while (waitItem.SUPLURE_QTY > 0)
                {
                    // Asks for quantities from a single replenishment up to the remaining
                    // shortfall, within the current GroupKey.
                    var repDatas = repUncompletedProcessor.GetOneReplenishmentInvQtys(waitItem.SUPLURE_QTY, groupKey: GroupKey);
                    if (repDatas.Count == 0)
                    {
                        break;
                    }

                    foreach (var repData in repDatas)
                    {
                        // Each returned quantity becomes a stand-alone inventory row: SKU name and
                        // pack come from the replenishment, the rest from the row, and its
                        // available and stock quantities both equal the drawn amount, all of which
                        // goes into the task.
                        AddPiecePickTaskToWaitList(waitItem, new vinventory
                        {
                            SKU_NAME = repUncompletedProcessor.Replenishment.SKU_NAME,
                            PACK_ID = repUncompletedProcessor.Replenishment.PACK_ID,
                            SKU_ID = repData.Obj.SKU_ID,
                            OWNER_ID = repData.Obj.OWNER_ID,
                            LOT = repData.Obj.LOT,
                            LOC = repData.Obj.LOC,
                            LPN_ID = repData.Obj.LPN_ID,
                            CASE_ID = repData.Obj.CASE_ID,
                            AVAILABLE_QTY = repData.OrgVal,
                            INV_QTY = repData.OrgVal,
                        }, repData.OrgVal);
                    }

                    // Re-evaluated after each batch so the while test sees the updated shortfall.
                    CalcWaitListCompleted(waitItem);
                }
            }
        }

        /// <summary>
        /// Runs the base piece logic, then ties the task to the replenishment so it targets the
        /// replenishment's destination rather than the source location.
        /// </summary>
        protected override WavePickTaskInfo AddPiecePickTaskToWaitList(WavePickTaskWaitingList wait, vinventory inv, decimal taskQty, string taskId = null, WavePickTaskMode? wavePickTaskMode = null)
        {
            var wavePickTask = base.AddPiecePickTaskToWaitList(wait, inv, taskQty, taskId);
            wavePickTask.Rep = repUncompletedProcessor.Replenishment;
            wavePickTask.ToLoc = wavePickTask.Rep.TO_LOC;
            wavePickTask.Loc = GetLoc(wavePickTask.ToLoc);
            // Records the synthetic row against the destination location.
            AddInvNotAllUse(wavePickTask.ToLoc, inv);
            return wavePickTask;
        }
    }
}
