/*
 * For a confirmed replenishment, loads the new-status pick details that carry its REPLENISHMENT_ID
 * and the task details of those picks already turned into tasks. It then runs four processors in a
 * fixed order: rebuild picks against the move picks, run pick-detail confirmation, rebuild task
 * details, and run task confirmation. The order matters because the task rebuild reads
 * rebuildPickDetailProcess.Data, which is only filled by the pick rebuild. The task detail list is
 * shared by the last two steps, so rows added by the split are also confirmed.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.ConfirmReplenishmentAdditionalProcess
{
    public class PickDetailConfirmReplenishmentAdditionalProcess : IConfirmReplenishmentAdditionalProcess
    {
        private CrudRepositoryBase repo;
        private RebuildPickDetailProcess rebuildPickDetailProcess;
        private ConfirmReplenishmentForPickDetailProcess replenishmentForPickDetailProcess;
        private PickDetailRebuildTaskDetailProcess rebuildTaskDetailProcess;
        private ConfirmReplenishmentForTaskDetailProcess replenishmentForTaskDetailProcess;

        public PickDetailConfirmReplenishmentAdditionalProcess(CrudRepositoryBase repo,
                                                               RebuildPickDetailProcess rebuildPickDetailProcess,
                                                               ConfirmReplenishmentForPickDetailProcess replenishmentForPickDetailProcess,
                                                               PickDetailRebuildTaskDetailProcess rebuildTaskDetailProcess,
                                                               ConfirmReplenishmentForTaskDetailProcess replenishmentForTaskDetailProcess)
        {
            this.repo = repo;
            this.rebuildPickDetailProcess = rebuildPickDetailProcess;
            this.replenishmentForPickDetailProcess = replenishmentForPickDetailProcess;
            this.rebuildTaskDetailProcess = rebuildTaskDetailProcess;
            this.replenishmentForTaskDetailProcess = replenishmentForTaskDetailProcess;
        }

        /// <summary>
        /// Options are not used by this step; the body is empty.
        /// </summary>
        public void SetOptions(ReplenishmentOptions options)
        {

        }

        public void Exceute(replenishment rep, List<inv_move_pick_detail> invMovePicks)
        {
            // Returning here also keeps RebuildPickDetailProcess from reaching its
            // empty-move-picks exception.
            if(invMovePicks.Count==0)
            {
                return;
            }

            var picks = repo.GetByQuery<shipping_pick_detail>(n => n.ORDER_STATUS_SC == OrderStatus.New && n.REPLENISHMENT_ID == rep.REPLENISHMENT_ID);
            if (picks.Count == 0)
            {
                return;
            }
            // Only picks flagged Y have task rows. Tasks are loaded before the rebuild, so they
            // still carry the original pick IDs that the task rebuild matches against. With no
            // such picks an empty list is used and both task steps do nothing.
            List<string> taskPickIds = picks.Where(n => n.IS_GENERATED_TASK == "Y").Select(n => n.PICK_ID).ToList();
            var taskDetails = taskPickIds.Count > 0 ? repo.GetByQuery<wave_pick_task_detail>(n => taskPickIds.Contains(n.PICK_ID)) : new List<wave_pick_task_detail>();


            rebuildPickDetailProcess.Init(rep, invMovePicks, picks);
            rebuildPickDetailProcess.Exceute();

            replenishmentForPickDetailProcess.Init(picks);
            replenishmentForPickDetailProcess.Exceute();

            // Data pairs every pick, including newly split ones, with the pick it was cut from;
            // taskDetails is remapped and extended in place.
            rebuildTaskDetailProcess.Init(rebuildPickDetailProcess.Data, taskDetails);
            rebuildTaskDetailProcess.Exceute();

            replenishmentForTaskDetailProcess.Init(taskDetails);
            replenishmentForTaskDetailProcess.Exceute();
        }
    }
}
