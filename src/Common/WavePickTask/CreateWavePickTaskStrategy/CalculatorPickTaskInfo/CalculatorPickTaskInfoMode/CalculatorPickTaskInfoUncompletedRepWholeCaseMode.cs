/*
 * Case-pick calculator that uses no stock rows and covers waiting-list shortfalls with quantities
 * from uncompleted replenishments. It needs SetRepUncompletedProcessor to be called first;
 * otherwise IsValid is false and CalculatorNoInv returns at once. Init points the processor at the
 * current SKU and allows only case or case-piece destinations. For each waiting item,
 * CalculatorNoInv draws one replenishment's quantities per pass and submits them as a single case
 * task. The AddWholeCasePickTaskToWaitList override redirects every resulting task to the
 * replenishment's destination.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Other;
using SCM.WMS7.Service.Common.Processor.Replenishment;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode
{
    /// <summary>
    /// 未完成补货-整件计算器模式
    /// </summary>
    public class CalculatorPickTaskInfoUncompletedRepWholeCaseMode : CalculatorPickTaskInfoModeAbstrator
    {
        /// <summary>
        /// Supplies the replenishment quantities and the Replenishment record attached to each case
        /// task.
        /// </summary>
        private UncompletedProcessor repUncompletedProcessor;

        /// <summary>
        /// 设置补货后-整件处理器
        /// </summary>
        /// <param name="repUncompletedProcessor"></param>
        public void SetRepUncompletedProcessor(UncompletedProcessor repUncompletedProcessor)
        {
            this.repUncompletedProcessor = repUncompletedProcessor;
        }
        public CalculatorPickTaskInfoUncompletedRepWholeCaseMode(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override WavePickTaskMode Mode => WavePickTaskMode.CasePick;

        public override CalculatorGroup Group
        {
            get
            {
                return CalculatorGroup.WholeCaseUncompletedRep;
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
        /// base.Init runs first so SkuId is available for SetCurrentSku.
        /// </summary>
        public override void Init()
        {
            base.Init();
            if (repUncompletedProcessor != null)
            {
                repUncompletedProcessor.SetCurrentSku(SkuId);
                // Destination locations must have usage containing CasePieceLoc or CaseLoc, the
                // case-side counterpart of the piece mode's filter.
                repUncompletedProcessor.SetToLocCondition(new QueryModel()
                {
                    Items = new List<ConditionItem>()
                    {
                        new ConditionItem()
                        {
                            Field = nameof(location.LOC_USAGE_SC),
                            Method = QueryMethod.Contains,
                            Value = new string[] {nameof(location.LOC_USAGE.CasePieceLoc), nameof(location.LOC_USAGE.CaseLoc)}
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
                // Repeats until the shortfall reaches zero or the processor has nothing more to
                // give, which breaks the loop.
                while (waitItem.SUPLURE_QTY > 0)
                {
                    // Requests one replenishment's quantities against the remaining shortfall
                    // within GroupKey, with the other arguments fixed for this mode.
                    var repDatas = repUncompletedProcessor.GetOneReplenishmentInvQtys(1, "3", waitItem.SUPLURE_QTY, true, GroupKey);
                    if (repDatas.Count == 0)
                    {
                        break;
                    }

                    // All rows from one draw become a single task: each synthetic row maps to its
                    // own quantity, and the pack quantity is their sum, so drawn amounts of 6 and
                    // 6 give one task of 12.
                    AddWholeCasePickTaskToWaitList(waitItem,
                        repDatas.ToDictionary(n => new vinventory()
                        {
                            SKU_NAME = repUncompletedProcessor.Replenishment.SKU_NAME,
                            PACK_ID = repUncompletedProcessor.Replenishment.PACK_ID,
                            SKU_ID = n.Obj.SKU_ID,
                            OWNER_ID = n.Obj.OWNER_ID,
                            LOT = n.Obj.LOT,
                            LOC = n.Obj.LOC,
                            LPN_ID = n.Obj.LPN_ID,
                            CASE_ID = n.Obj.CASE_ID,
                            AVAILABLE_QTY = n.OrgVal,
                            INV_QTY = n.OrgVal,
                        }, n => n.OrgVal), repDatas.Sum(n => n.OrgVal), null);

                    // Refreshes completion so the while condition reads the new shortfall.
                    CalcWaitListCompleted(waitItem);
                }
            }
        }

        /// <summary>
        /// Every task the base call returns gets the replenishment, its TO_LOC as destination, and
        /// that location's record.
        /// </summary>
        protected override List<WavePickTaskInfo> AddWholeCasePickTaskToWaitList(WavePickTaskWaitingList wait, Dictionary<vinventory, decimal> invs, decimal packQty, string taskId = null, WavePickTaskMode? wavePickTaskMode = null)
        {
            var result = base.AddWholeCasePickTaskToWaitList(wait, invs, packQty, taskId);
            foreach (var wavePickTask in result)
            {
                wavePickTask.Rep = repUncompletedProcessor.Replenishment;
                wavePickTask.ToLoc = wavePickTask.Rep.TO_LOC;
                wavePickTask.Loc = GetLoc(wavePickTask.ToLoc);
            }

            return result;
        }
    }
}
