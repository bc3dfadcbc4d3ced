/*
 * Works out how much of each unconfirmed replenishment's task quantity is still free and hands
 * that amount to the wave exceed-allocate process. CalcExceedAllocateUnCompletedInvs loads, in two
 * batched queries, the New pick lines already allocated against the replenishments and the pick
 * details of their moves. It then routes each replenishment: one with no move goes to
 * unconfirmReplenishmentInventory.Init, and one whose move id survived the template filter goes to
 * AddExceedAllocateUnCompletedInvs. A replenishment whose move was filtered out is skipped.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inv.AllocationInvRuleProvide
{
    public partial class AllocationRuleInvProvideReplenishmentUnconfirmDecorator : AllocationRuleInvProvideReplenishmentUnconfirmBaseDecorator
    {
        public AllocationRuleInvProvideReplenishmentUnconfirmDecorator(CrudRepositoryBase repo, CacheOwnerInfo ownerInfo)
            : base(repo, ownerInfo)
        {


        }

        /// <summary>
        /// The template ids of the replenishments whose template lets the stock go to the target location before the
        /// move is confirmed; the template setting that says so is shown nowhere in the tree.
        /// </summary>
        private List<string> GetIncludeAllowToLocTemplateRepIdss(List<replenishment> replenishments)
        {
            throw new System.NotSupportedException("AllocationRuleInvProvideReplenishmentUnconfirmDecorator.GetIncludeAllowToLocTemplateRepIdss is not in this tree.");
        }

        protected override void CalcExceedAllocateUnCompletedInvs(IWaveExceedAllocateProcess overAllocateProcess, List<replenishment> replenishments)
        {
            // An empty list runs no queries and adds nothing.
            if (replenishments.Count > 0)
            {
                List<string> repIds = replenishments.Select(n => n.REPLENISHMENT_ID).ToList();
                // Only pick lines still in OrderStatus.New count as already taking part of a
                // replenishment; they are grouped per replenishment id for lookup below.
                Dictionary<string, List<shipping_pick_detail>> allocateds = repo.GetByQuery<shipping_pick_detail>(
                  n => repIds.Contains(n.REPLENISHMENT_ID)
                  && n.ORDER_STATUS_SC == OrderStatus.New, asNoTracking: true)
                  .GroupBy(n => n.REPLENISHMENT_ID)
                  .ToDictionary(n => n.Key, n => n.ToList());
                List<string> includeAllowToLocTemplateRepIds = GetIncludeAllowToLocTemplateRepIdss(replenishments);
                // A move id is kept only when the replenishment has a move and its template id is
                // not in the list from GetIncludeAllowToLocTemplateRepIdss; the foreach below acts
                // only on these ids.
                List<string> moveIds = replenishments.Where(n => !includeAllowToLocTemplateRepIds.Contains(n.REPLENISHMENT_TEMPLATE_ID)
                  && !string.IsNullOrEmpty(n.MOVE_ID)).Select(n => n.MOVE_ID).ToList();
                // Move pick details are fetched once for all kept moves and grouped by move id.
                Dictionary<string, List<inv_move_pick_detail>> moveLots = repo.GetByQuery<inv_move_pick_detail>(n => moveIds.Contains(n.MOVE_ID), asNoTracking: true)
                    .GroupBy(n => n.MOVE_ID)
                    .ToDictionary(n => n.Key, n => n.ToList());

                foreach (replenishment rep in replenishments)
                {
                    if (string.IsNullOrEmpty(rep.MOVE_ID))
                    {
                        unconfirmReplenishmentInventory.Init(rep);
                    }
                    else if (moveIds.Contains(rep.MOVE_ID))
                    {
                        AddExceedAllocateUnCompletedInvs(rep, moveLots, allocateds);
                    }
                }
            }
        }

        /// <summary>
        /// 补货后直接分配，处理超波分
        /// </summary>
        private void AddExceedAllocateUnCompletedInvs(replenishment rep, Dictionary<string, List<inv_move_pick_detail>> moveLots, Dictionary<string, List<shipping_pick_detail>> allocateds)
        {
            // A kept move with no pick detail rows stops the whole calculation with a
            // resource-formatted error naming the move id.
            if (!moveLots.ContainsKey(rep.MOVE_ID))
            {
                throw new ArgumentException(C.R("InvFunction_00013").FormatStr(rep.MOVE_ID));
            }

            // Remaining = task quantity (null counts as 0) minus the summed ALLOCATED_QTY of its
            // New pick lines. For example, task 20 with picks of 5 and 8 leaves 7, while task 20
            // with picks of 20 and 5 gives -5 and adds nothing.
            decimal remainQty = rep.REP_TASK_QTY ?? 0;
            if (allocateds.ContainsKey(rep.REPLENISHMENT_ID))
            {
                remainQty -= allocateds[rep.REPLENISHMENT_ID].Sum(n => n.ALLOCATED_QTY) ?? 0;
            }

            if (remainQty <= 0)
            {
                return;
            }

            // The group always has at least one row because it was built by GroupBy, so the first
            // move pick detail supplies the lot and key lot.
            var lot = moveLots[rep.MOVE_ID].FirstOrDefault();
            // The inventory key carries only the lot; the other key parts are left null.
            InvKeyDTO inv = new InvKeyDTO(lot.LOT, null, null, null);
            inv.KEY_LOT = lot.KEY_LOT;
            (overAllocateProcess as WaveAllocateExceedAllocateProcess)
                .SetBuildInvData(moveLots[rep.MOVE_ID], allocateds.ContainsKey(rep.REPLENISHMENT_ID) ? allocateds[rep.REPLENISHMENT_ID] : null);
            // SetBuildInvData on the line above first gives the process the move's pick details
            // and the allocated lines (null when there are none). This call then uses the
            // overAllocateProcess member rather than a parameter.
            overAllocateProcess.AddExceedAllocateUnCompletedInvs(rep, remainQty, inv, true);

        }
    }
}
