/*
 * Gives each user a fixed number of tasks instead of balancing loads. Init sets the per-user
 * quantity and the optional appointed task ids before Calculator runs. With appointed ids, the
 * single user receives those still waiting, after checks that throw BusinessException. Otherwise
 * users in SortUser order each take up to the quantity from the front of the waiting list, capped
 * by MaxTaskCount.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.TaskAssign.Privide;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.TaskAssign.Mode
{
    public class AssignTaskModeByQty : AssignTaskModeBase
    {
        private int assignQty;
        private List<string> appointTaskIds;

        public void Init(int assignQty)
        {
            Init(assignQty, null);
        }

        public void Init(int assignQty, List<string> appointTaskIds)
        {
            this.assignQty = assignQty;
            // A null argument becomes an empty list, so Calculator takes the sequential branch.
            this.appointTaskIds = appointTaskIds ?? new List<string>();
        }

        public override List<AssignTaskResult> Calculator(List<string> taskIds, List<user_lisense_detail> users)
        {
            List<AssignTaskResult> results = new List<AssignTaskResult>();
            // A quantity of zero or less means no per-user limit beyond MaxTaskCount, or
            // int.MaxValue when there is none. The replacement is written to the field, so it
            // stays for later calls on this instance.
            if (assignQty <= 0)
            {
                assignQty = MaxTaskCount == null ? int.MaxValue : MaxTaskCount.Value;
            }
            
            if (appointTaskIds != null && appointTaskIds.Count > 0) //指定任务
            {
                CheckAppointTaskIdMode(users);
                var user = users.First();
                int assignedQty = TaskDataPrivide.GetAssignedQty(user);
                // Only appointed ids still in the waiting list are given, in appointed order and
                // without repeats. For example, appointed t1,t9 with waiting t1,t2 gives t1. If
                // none remain, the result is empty and no quantity check runs.
                var assignedTaskIds = appointTaskIds.Intersect(taskIds).ToList();
                if (assignedTaskIds.Count > 0)
                {
                    CheckAppointTaskIdQty(assignedTaskIds, assignQty, assignedQty);
                    results.Add(new AssignTaskResult()
                    {
                        User = user,
                        TaskIds = assignedTaskIds
                    });
                }

                return results;
            }

            int taskIndex = 0;
            users = SortUser(users);

            foreach (var user in users)
            {
                var assignedTaskIds = new List<string>();
                int assignedQty = TaskDataPrivide.GetAssignedQty(user);
                // Example with quantity 3 and MaxTaskCount 5: a user already holding 4 takes one
                // task, because at i = 1 the load 4 + 1 reaches 5. The next user continues from
                // the following task.
                for (int i = 0; i < assignQty; i++)
                {
                    if (taskIndex == taskIds.Count)
                    {
                        break;
                    }

                    if (MaxTaskCount.HasValue)
                    {
                        if (assignedQty + i >= MaxTaskCount.Value) //满载了则不能再添加新的任务
                        {
                            break;
                        }
                    }

                    assignedTaskIds.Add(taskIds[taskIndex++]);
                }

                if (assignedTaskIds.Count > 0)
                {
                    results.Add(new AssignTaskResult()
                    {
                        User = user,
                        TaskIds = assignedTaskIds
                    });
                }

                // Once every task is handed out, the remaining users are skipped, which also saves
                // their GetAssignedQty lookups.
                if (taskIndex == taskIds.Count)
                {
                    break;
                }
            }

            return results;
        }

        /// <summary>
        /// 检查定向任务模式
        /// 定向任务模式值允许一个用户
        /// </summary>
        /// <param name="users"></param>
        private void CheckAppointTaskIdMode(List<user_lisense_detail> users)
        {
            if (appointTaskIds.Count > 0 && users.Count > 1)
            {
                throw new BusinessException(string.Format(C.R("指定任务时只能针对一个用户")));
            }
        }

        private void CheckAppointTaskIdQty(List<string> assignTaskIds, int assignQty, int assignedTaskQty)
        {
            if (assignTaskIds.Count > assignQty)
            {
                throw new BusinessException(string.Format(C.R("指定任务数[{0}]大于用户获取任务数[{1}]"),
                    assignTaskIds.Count, assignQty));
            }

            if (!MaxTaskCount.HasValue)
            {
                return;
            }

            // This is the room left under the ceiling. For example, MaxTaskCount 5 with 3 already
            // held leaves 2, so three appointed ids throw.
            int canAssignQty = MaxTaskCount.Value - assignedTaskQty;
            if (assignTaskIds.Count > canAssignQty)
            {
                throw new BusinessException(string.Format(
                    C.R("指定任务数[{0}]大于用户可指派任务数[{1}],最大任务数[{2}]已获取数[{3}]"),
                    assignTaskIds.Count, canAssignQty, MaxTaskCount, assignedTaskQty));
            }
        }
    }
}
