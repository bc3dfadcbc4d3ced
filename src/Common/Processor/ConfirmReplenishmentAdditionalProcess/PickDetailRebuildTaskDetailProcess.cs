/*
 * Brings wave pick task details in line with pick details after RebuildPickDetailProcess has split
 * and reassigned them. It returns at once if no pick is task-generated. Otherwise it checks that
 * task rows and original pick IDs agree, and splits task rows so each split-off pick gets rows
 * covering its allocation. It then copies lot, location, LPN and, for a pick's sole row, quantity
 * from each row's pick. New rows are queued for insert through the unit of work and appended to
 * the caller's taskDetails list.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.ConfirmReplenishmentAdditionalProcess
{
    /// <summary>
    /// 重建任务明细
    /// </summary>
    public class PickDetailRebuildTaskDetailProcess : ICommandProcessor
    {
        private List<wave_pick_task_detail> taskDetails;
        private List<RebuildPickDetailProcess.PickDetailInfo> pickSplits;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;


        public void Init(List<RebuildPickDetailProcess.PickDetailInfo> pickSplits, List<wave_pick_task_detail> taskDetails)
        {
            this.pickSplits = pickSplits;
            this.taskDetails = taskDetails;
        }


        public PickDetailRebuildTaskDetailProcess(UnitOfWorkWrap<scmwmsContext> unitOfWork)
        {
            this.unitOfWork = unitOfWork;
        }


        public void Exceute()
        {
            if (!IsGenerateTask())
            {
                return;
            }

            CheckPickIdMatch();

            SplitTaskDetails();

            MatchPicks();
        }

        private bool IsGenerateTask()
        {
            return pickSplits.Any(n => n.Pick.IS_GENERATED_TASK == "Y");
        }

        private void CheckPickIdMatch()
        {
            // A pick produced by a split has no task rows yet; its rows still carry the original
            // ID, so that ID is used here.
            var pickIds1 = pickSplits.Where(n => n.Pick.IS_GENERATED_TASK == "Y").Select(n => n.OrgPick !=null ? n.OrgPick.PICK_ID: n.Pick.PICK_ID).Distinct().ToList();
            var pickIds2 = taskDetails.Select(n => n.PICK_ID).Distinct().ToList();

            // The two distinct-ID sets are compared by count. When the picks side is larger, the
            // message lists pick IDs with no task; otherwise it lists task pick IDs with no pick.
            if (pickIds1.Count != pickIds2.Count)
            {
                if (pickIds1.Count > pickIds2.Count)
                {
                    throw new BusinessException(string.Format(C.R("拣货任务中不存在拣货ID[{0}]"),pickIds1.Except(pickIds2).Plain(",")));
                }
                else
                {
                    throw new BusinessException(string.Format(C.R("拣货任务中拣货[{0}]明细不存在"), pickIds2.Except(pickIds1).Plain(",")));
                }
            }
        }

        private void SplitTaskDetails()
        {
            // Only split-off picks are visited. Task rows still holding the original pick ID are
            // taken in list order and moved to the split pick until its ALLOCATED_QTY is covered.
            // Example: allocation 3 with rows of 2 and 5. Row one moves whole and 1 remains. Row
            // two is split into 1 and 4, and the 1 moves. The 4 keeps the original ID for the next
            // split pick.
            foreach (var pickinfo in pickSplits.Where(n => n.OrgPick != null && n.OrgPick.IS_GENERATED_TASK == "Y"))
            {
                var tasks = taskDetails.Where(n => n.PICK_ID == pickinfo.OrgPick.PICK_ID).ToList();
                if(tasks.Count==0)
                {
                    continue;
                }

                var pick = pickinfo.Pick;

                decimal pickedQty = pick.ALLOCATED_QTY.GetValueOrDefault();

                while (pickedQty > 0)
                {
                    for(int i=0;i<tasks.Count;i++)
                    {
                        var task = tasks[i];

                        var minQty = Math.Min(pickedQty, task.PICKED_QTY.GetValueOrDefault());

                        if (task.PICKED_QTY.GetValueOrDefault() > minQty)
                        {
                            var newTask = SplitPick(task, minQty);

                            // Inserted after the current row in the local list and added to the
                            // shared list so MatchPicks and later steps see it.
                            tasks.Insert(i + 1, newTask);
                            taskDetails.Add(newTask);
                        }

                        task.PICK_ID = pick.PICK_ID;
                        pickedQty = pickedQty - minQty;

                        if(pickedQty ==0)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the row under a new GUID; the original keeps pickedQty and the copy the
        /// remainder, e.g. 5 split at 1 gives 1 and 4.
        /// </summary>
        private wave_pick_task_detail SplitPick(wave_pick_task_detail taskDetail, decimal pickedQty)
        {
            var newTask = AutoMapperTool.Map<wave_pick_task_detail, wave_pick_task_detail>(taskDetail);
            newTask.GUID = CommonMethod.GenerateGUID();

            taskDetail.PICKED_QTY = pickedQty;
            newTask.PICKED_QTY = newTask.PICKED_QTY - pickedQty;

            unitOfWork.Insert(newTask);

            return newTask;
        }

        /// <summary>
        /// 配对
        /// </summary>
        private void MatchPicks()
        {
            // ToDictionary throws on a duplicate PICK_ID, and the indexer below throws if a task's
            // PICK_ID has no pick.
            var picks = pickSplits.ToDictionary(n => n.Pick.PICK_ID, n => n.Pick);

            foreach (var taskDetail in taskDetails)
            {
                var pick = picks[taskDetail.PICK_ID];

                ReSetInvInfo(taskDetail, pick);
            }
        }

        /// <summary>
        /// Lot, location and LPN come from the pick, which RebuildPickDetailProcess set from the
        /// move pick's destination.
        /// </summary>
        private void ReSetInvInfo(wave_pick_task_detail d, shipping_pick_detail pick)
        {
            d.LOT = pick.LOT;
            d.PICK_LOC = pick.LOC;
            // Task quantity is overwritten with the pick's allocated quantity only when the task is
            // the pick's sole row; several tasks on one pick keep their own quantities.
            if (taskDetails.Count(n => n.PICK_ID == pick.PICK_ID) == 1)
            {
                d.PICKED_QTY = pick.ALLOCATED_QTY;
            }
            d.LPN_ID = pick.LPN_ID;
        }
    }
}
