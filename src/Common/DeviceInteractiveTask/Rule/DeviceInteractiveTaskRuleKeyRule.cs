/*
 * Sends device instructions grouped by a rule key that subclasses compute from the pending task
 * data, reusing an existing device task with the same key when that task can be merged.
 * GetRuleKeys caches the groups, which the parameterless GroupByRule later returns. PreLoadTask
 * fills the key-to-task map that MatchTask and SendTask read, so each of these setup calls must
 * run before its readers.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Rule
{
    /// <summary>
    /// 指令下发按库位规则下发
    /// </summary>
    public abstract class DeviceInteractiveTaskRuleKeyRule : DeviceInteractiveTaskRule
    {
        public DeviceInteractiveTaskRuleKeyRule(IDeviceInteractiveTaskRepository repo, IDeviceTaskRuleRelatedData ruleData) : base(repo, ruleData)
        {

        }

        /// <summary>
        /// Holds the newest loaded task for each rule key and is rebuilt on every PreLoadTask call.
        /// </summary>
        Dictionary<string, device_interactive_task> taskMap;
        /// <summary>
        /// Returns null when no loaded task shares the group's key or IsTaskCanMerge refuses that
        /// task; either way the group is not merged into an existing task.
        /// </summary>
        protected override device_interactive_task MatchTask(GroupRule groupRule)
        {
            if (!taskMap.ContainsKey(groupRule.RuleKey))
            {
                return null;
            }

            if (IsTaskCanMerge(taskMap[groupRule.RuleKey], groupRule) == false)
            {
                return null;
            }

            return taskMap[groupRule.RuleKey];
        }

        protected override List<device_interactive_task> PreLoadTask(DeviceInteractiveTaskBase deviceInteractiveTask, string operation, List<string> strategyKeys)
        {
            var dbTasks = base.PreLoadTask(deviceInteractiveTask, operation, strategyKeys);
            // Keeps one task per DEVICE_RULE_KEY, the latest by CREATED_DATE, so tasks keyed K
            // created at times t1 < t2 leave only the t2 task in the map. The full loaded list is
            // still returned.
            taskMap = dbTasks.GroupBy(n => n.DEVICE_RULE_KEY).ToDictionary(n => n.Key, n => n.OrderByDescending(a => a.CREATED_DATE).First());

            return dbTasks;
        }

        protected override List<string> GetRuleKeys(List<ITaskData> waitPushData)
        {
            // Caches the groups so the parameterless GroupByRule override returns this same list
            // without grouping again.
            groupRules = this.GroupByRule(waitPushData);
            return groupRules.Select(n => n.RuleKey).ToList();
        }

        List<GroupRule> groupRules;
        protected override List<GroupRule> GroupByRule()
        {
            return groupRules;
        }

        protected abstract List<GroupRule> GroupByRule(List<ITaskData> waitPushData);

        public override void SendTask(DeviceInteractiveTaskBase deviceInteractiveTask,
                                      string operation,
                                      DeviceInteractiveTaskOptions options,
                                      Dictionary<string, object> masters,
                                      List<ITaskData> waitPushData)
        {
            // After the base send, every task still in the map is passed to ReleaseToNewTask. An
            // unset or empty map skips this step.
            base.SendTask(deviceInteractiveTask, operation, options, masters, waitPushData);
            if (taskMap != null && taskMap.Count > 0)
            {
                foreach (var t in taskMap.Values)
                {
                    repo.ReleaseToNewTask(t);
                }
            }
        }
    }
}
