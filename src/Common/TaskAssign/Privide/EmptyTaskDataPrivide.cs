/*
 * A task provider that does nothing: it saves no assignment, reports no tasks and reports a held
 * count of zero.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.TaskAssign.Privide
{
    /// <summary>
    /// 空任务的，为了解决手持上某过单可以跳过指派部分
    /// 某个功能调用指派时，传过来的任务关键数据可能为空，
    /// 如：（移库移动单没有绑定库存的时候就是空）
    /// 如果有些功能此时不需要指派，可以返回这个
    /// </summary>
    public class EmptyTaskDataPrivide : ITaskDataPrivide
    {
        public void AssignUser(user_lisense_detail user, string taskId)
        {
        }

        public void AssignUser(user_lisense_detail user, List<string> taskIds)
        {
        }

        /// <summary>
        /// Returns a new empty list, so callers asking for a user's tasks get none.
        /// </summary>
        public List<string> GetAllAssignedTaskIds(string userId, List<ConditionItem> additionalConditions = null)
        {
            return new List<string>();
        }

        public int GetAssignedQty(user_lisense_detail user)
        {
            return 0;
        }

        /// <summary>
        /// An empty list makes TaskAssignProcess.Assign skip each rule line before it loads counts
        /// or calculates, so nothing is assigned.
        /// </summary>
        public List<string> GetWaitAssignIds(List<ConditionItem> additionalConditions)
        {
            return new List<string>();
        }

        public void Init(task_assign_rule_set_detail rule)
        {
        }

        public void LoadAssignedQty(List<user_lisense_detail> users)
        {
        }
    }
}
