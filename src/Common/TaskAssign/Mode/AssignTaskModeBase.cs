/*
 * Spreads task ids over users so that the least loaded users fill up first, counting tasks they
 * already hold. Calculator reads each user's load once from TaskDataPrivide and orders the users
 * with the overridable SortUser. It then runs rounds that raise a shared minimum until the tasks
 * run out or the minimum reaches MaxTaskCount. Only users who received tasks appear in the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.TaskAssign.Privide;

namespace SCM.WMS7.Service.Common.TaskAssign.Mode
{
    public abstract class AssignTaskModeBase : IAssignTaskMode
    {
        /// <summary>
        /// Tally for one user during a single Calculator call. TotalQty is the provider's load plus
        /// the tasks given so far in this call, and the rounds compare it to the current minimum.
        /// </summary>
        protected class AssignTaskQty
        {
            public AssignTaskQty()
            {
                this.AssignTaskIds = new List<string>();
            }

            public int AssignedQty { get; set; }

            public List<string> AssignTaskIds { get; set; }

            public int TotalQty
            {
                get { return AssignedQty + AssignTaskIds.Count; }
            }

            public void Assign(string taskId)
            {
                AssignTaskIds.Add(taskId);
            }
        }

        /// <summary>
        /// 待分派任务提供者
        /// </summary>
        public ITaskDataPrivide TaskDataPrivide { get; set; }

        public int? MaxTaskCount { get; set; }

        /// <summary>
        /// 排序用户
        /// </summary>
        /// <param name="users"></param>
        /// <returns></returns>
        protected virtual List<user_lisense_detail> SortUser(IEnumerable<user_lisense_detail> users)
        {
            // A null TASK_ASSIGN_SEQUENCE sorts as -1, ahead of any non-negative sequence, and
            // ties fall back to USER_ID. ToList builds a new list, so the caller's list keeps its
            // order.
            return users
                .OrderBy(n => n.TASK_ASSIGN_SEQUENCE == null ? -1 : n.TASK_ASSIGN_SEQUENCE.Value)
                .ThenBy(n => n.USER_ID)
                .ToList();
        }

        public virtual List<AssignTaskResult> Calculator(List<string> taskIds, List<user_lisense_detail> users)
        {
            // 用户可能处理任务后有未完成任务，分配要考虑已经分配的任务
            // 给用户分配任务时1个任务为基础
            //
            // 例如
            // 用户1已经有1个任务
            // 用户2已经有5个任务
            // 此时待分配6个任务
            // 则用户1分配5个任务,用户2分配1个任务
            if (users.Count == 0)
            {
                return new List<AssignTaskResult>();
            }

            Dictionary<user_lisense_detail, AssignTaskQty> userTasks = new Dictionary<user_lisense_detail, AssignTaskQty>();
            // Starts at int.MaxValue so the first load replaces it. After the loop it holds the
            // lowest load, and at the top of each round no user total is below it.
            int minQty = int.MaxValue;
            
            foreach (var user in users)
            {
                int assignedQty = TaskDataPrivide.GetAssignedQty(user);
                userTasks.Add(user, new AssignTaskQty()
                {
                    AssignedQty = assignedQty
                });
                minQty = Math.Min(minQty, assignedQty);
            }

            users = SortUser(users);
            int i = 0;
            while (i < taskIds.Count)
            {
                if (MaxTaskCount.HasValue)
                {
                    if (minQty >= MaxTaskCount.Value) //满载了则不能再添加新的任务
                    {
                        break;
                    }
                }

                // In one round only users whose total equals minQty take a task, one each in
                // sorted order. Example with MaxTaskCount 3, loads A 0 and B 2, and five tasks: A
                // gets one task in round 0 and one in round 1, A and B each get one in round 2,
                // then minQty 3 hits the ceiling and the fifth task stays unassigned.
                for (int j = 0; j < users.Count; j++)
                {
                    if (userTasks[users[j]].TotalQty == minQty)
                    {
                        userTasks[users[j]].Assign(taskIds[i++]);
                        if (i == taskIds.Count)
                        {
                            break;
                        }
                    }
                }

                minQty++;
            }

            return userTasks
                .Where(n => n.Value.AssignTaskIds.Count > 0)
                .Select(n => new AssignTaskResult()
                {
                    User = n.Key,
                    TaskIds = n.Value.AssignTaskIds
                }).ToList();
        }
    }
}
