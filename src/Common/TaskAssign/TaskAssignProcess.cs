/*
 * Runs task assignment for one task type, starting either from a rule id or from a user whose
 * single active rule is looked up. Init must set the task type first, since the user lookup and
 * the type check both read it. Both paths register the rule with taskRuleData and then run Assign.
 * Assign validates the rule, walks its lines through one task provider and an assignment mode,
 * saves each user's tasks and collects them in Data. The same rule data also answers which waiting
 * tasks a user could receive.
 */
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Dictionary.OrCondition;
using SCM.WMS7.Model.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.Common.Repository;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.TaskAssign
{
    /// <summary>
    /// 任务指派
    /// </summary>
    public partial class TaskAssignProcess : ITaskAssignProcess
    {
        private IWmsWorkContext unity;
        private ITaskAssignRuleData taskRuleData;
        private string taskType;
        private List<string> appointTaskIds;
        private List<AssignTaskResult> data;
        /// <summary>
        /// Before any Assign call this returns a fresh empty list that is not kept, so adding to it
        /// changes nothing.
        /// </summary>
        public List<AssignTaskResult> Data => data ?? new List<AssignTaskResult>();
        public TaskAssignProcess(IWmsWorkContext unity, ITaskAssignRuleData taskRuleData)
        {
            this.unity = unity;
            this.taskRuleData = taskRuleData;
        }
        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(string taskType)
        {
            this.taskType = taskType;
        }

        /// <summary>
        /// 传入规则进行指派
        /// </summary>
        public void AssignByRule(string ruleId, List<ConditionItem> additionalConditions = null)
        {
            // The filter passed to Register admits only active rules in Assgin mode; the user path
            // uses Assigned mode instead.
            string mode = TaskAssignRuleMode.Assgin.Code();
            taskRuleData.Register(ruleId, n => n.TASK_ASSIGN_MODE == mode && n.IS_ACTIVE == "Y");

            Assign(additionalConditions);
        }

        /// <summary>
        /// 传入用户进行指派
        /// </summary>
        public void AssignByUser(string userId, List<string> appointTaskIds = null, List<ConditionItem> additionalConditions = null)
        {
            InitByUser(userId, appointTaskIds);
            Assign(additionalConditions);
        }
        
        /// <summary>
        /// 通过用户初始化
        /// </summary>
        private void InitByUser(string userId, List<string> appointTaskIds = null)
        {
            // A null list becomes empty before it reaches the mode.
            this.appointTaskIds = appointTaskIds ?? new List<string>();
            //匹配的规则
            var ruleIds = taskRuleData.GetRuleIdsByUser(userId, taskType, n => n.IS_ACTIVE == "Y");
            //检查是否有指派规则
            CheckHasRule(ruleIds, userId);

            //检查是否只有一个指派规则
            CheckRuleUnique(ruleIds, userId);

            taskRuleData.SetUserIds(new string[] { userId });

            string mode = TaskAssignRuleMode.Assigned.Code();
            // First() is safe here because the two checks above leave exactly one rule id.
            taskRuleData.Register(ruleIds.First(), n => n.TASK_ASSIGN_MODE == mode && n.IS_ACTIVE == "Y");
        }
        /// <summary>
        /// Assigns the waiting tasks of the registered rule: per rule line, its task provider lists the waiting tasks, the line's users
        /// (with the tasks they hold) get them by the line's mode (the appointed tasks only, when given), each user's tasks are saved
        /// through the provider and collected in Data.
        /// </summary>
        private void Assign(List<ConditionItem> additionalConditions)
        {
            // CheckExist must run first, because the later checks read GetRule() fields and would
            // fail with a null reference on a missing rule.
            CheckExist();
            CheckIsActive();
            CheckType();
            CheckHasDetails();
            // Data is rebuilt on each call, so the results of an earlier run are dropped.
            data = new List<AssignTaskResult>();
            var privide = unity.Resolve<Privide.ITaskDataPrivideFactory>().CreatePrivide(taskRuleData);
            foreach (var detail in taskRuleData.GetDetails())
            {
                // One provider serves every line; Init switches it to the current line before any
                // query.
                privide.Init(detail);
                var users = taskRuleData.GetAssignUsers(detail);
                if (users == null || users.Count == 0)
                {
                    // A line with no users, or later with no waiting tasks, is skipped, so no
                    // counts are loaded for it.
                    continue;
                }
                var taskIds = privide.GetWaitAssignIds(additionalConditions);
                if (taskIds.Count == 0)
                {
                    continue;
                }
                // Held counts are loaded for this line's users before the mode is created and
                // computes the split.
                privide.LoadAssignedQty(users);
                var mode = unity.Resolve<Mode.IAssignTaskModeFactory>().CreateInstance(privide, detail, appointTaskIds);
                foreach (var result in mode.Calculator(taskIds, users))
                {
                    privide.AssignUser(result.User, result.TaskIds);
                    data.Add(result);
                }
            }
        }

        /// <summary>The tasks of the task type assigned to the user (its task provider).</summary>
        public List<string> GetAssingedTaskIds(string userId, List<ConditionItem> additionalConditions = null)
        {
            // This uses only taskType, not a rule, so Init must have run; it works without any
            // rule registered.
            return unity.Resolve<Privide.ITaskDataPrivideFactory>().CreatePrivide(taskType).GetAllAssignedTaskIds(userId, additionalConditions);
        }

        /// <summary>The waiting tasks the user's assignment rule would let them receive, over all its lines.</summary>
        public List<string> GetUnassingedTaskIdsByUser(string userId, List<ConditionItem> additionalConditions = null)
        {
            // Throws BusinessException when the user has no active rule or more than one, and
            // otherwise registers the rule in Assigned mode.
            InitByUser(userId);
            var privide = unity.Resolve<Privide.ITaskDataPrivideFactory>().CreatePrivide(taskRuleData);
            var ids = new List<string>();
            foreach (var detail in taskRuleData.GetDetails())
            {
                privide.Init(detail);
                ids.AddRange(privide.GetWaitAssignIds(additionalConditions));
            }
            // Several lines may return the same task, so duplicates are dropped.
            return ids.Distinct().ToList();
        }

        private void CheckHasRule(List<string> ruleIds, string userId)
        {
            if (ruleIds.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("用户[{0}]没有满足条件的指派规则"), userId));
            }
        }
        private void CheckRuleUnique(List<string> ruleIds, string userId)
        {
            if (ruleIds.Count > 1)
            {
                throw new BusinessException(string.Format(C.R("用户[{0}]设置了多条指派规则"), userId));
            }
        }
        private void CheckExist()
        {
            if (taskRuleData.GetRule() == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("TASK_ASSIGN_RULE_ID"), taskRuleData.TaskRuleId));
            }
        }
        private void CheckIsActive()
        {
            if (taskRuleData.GetRule().IS_ACTIVE != "Y")
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]未启用"), C.R("TASK_ASSIGN_RULE_ID"), taskRuleData.TaskRuleId));
            }
        }
        private void CheckType()
        {
            if (taskRuleData.GetRule().TASK_ASSIGN_TYPE != taskType)
            {
                // The task type code is turned into its display name for the message.
                SysCodeSetting typeSetting = new SysCodeSetting("TaskType", unity);
                throw new BusinessException(string.Format(C.R("{0}[{1}]类型不是{2}"), C.R("TASK_ASSIGN_RULE_ID"), taskRuleData.TaskRuleId, typeSetting.GetDetailName(taskType)));
            }
        }
        private void CheckHasDetails()
        {
            if (taskRuleData.GetDetails().Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有满足条件的规则明细"), C.R("TASK_ASSIGN_RULE_ID"), taskRuleData.TaskRuleId));
            }
        }
    }
}
