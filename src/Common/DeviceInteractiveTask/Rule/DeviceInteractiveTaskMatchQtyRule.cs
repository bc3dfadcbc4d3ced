/*
 * Abstract rule that splits task data into buckets no larger than a per-group quantity, and tops
 * up existing device tasks that still have room. The order of calls inside the base SendTask
 * matters. GetRuleKeys stores the subclass groups, PreLoadTask indexes the locked existing tasks
 * by rule key, GroupByRule splits each group by quantity and records which split extends which
 * task, and MatchTask reads that record. After sending, every preloaded task is passed to
 * ReleaseToNewTask.
 */
using System.Linq;
using System.Collections.Generic;

using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Entities;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Services;
using SCM.WMS7.DTO.Api;

using Quantum.Framework.Core.StandardLib.Exceptions;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Rule
{
    public abstract class DeviceInteractiveTaskMatchQtyRule : DeviceInteractiveTaskRule
    {
        private Dictionary<string, List<device_interactive_task>> taskMap;
        private List<GroupRuleWithQty> groupRules;
        /// <summary>
        /// Keys are GroupRule instances and GroupRule does not override equality, so lookups work
        /// only with the exact objects GroupByRule returned.
        /// </summary>
        private Dictionary<GroupRule, device_interactive_task> groupTaskMap;

        public DeviceInteractiveTaskMatchQtyRule(IDeviceInteractiveTaskRepository repo, IDeviceTaskRuleRelatedData ruleData)
            : base(repo, ruleData)
        {
        }

        protected override device_interactive_task MatchTask(GroupRule groupRule)
        {
            if (!this.groupTaskMap.ContainsKey(groupRule))
            {
                return null;
            }

            return this.groupTaskMap[groupRule];
        }

        protected override List<device_interactive_task> PreLoadTask(DeviceInteractiveTaskBase deviceInteractiveTask, string operation, List<string> strategyKeys)
        {
            var result = base.PreLoadTask(deviceInteractiveTask, operation, strategyKeys);
            // Only tasks that were locked successfully reach this index, keyed by DEVICE_RULE_KEY
            // so that GroupByRule can find candidates for each group key.
            this.taskMap = result.GroupBy(n => n.DEVICE_RULE_KEY).ToDictionary(n => n.Key, n => n.ToList());
            return result;
        }

        protected override List<string> GetRuleKeys(List<ITaskData> waitPushData)
        {
            // The groups are kept for the parameterless GroupByRule, which the base SendTask calls
            // after PreLoadTask.
            this.groupRules = this.GroupByRule(waitPushData);
            return this.groupRules.Select(n => n.RuleKey).ToList();
        }

        protected abstract List<GroupRuleWithQty> GroupByRule(List<ITaskData> waitPushData);

        protected override List<GroupRule> GroupByRule()
        {
            this.groupTaskMap = new Dictionary<GroupRule, device_interactive_task>();
            List<GroupRule> result = new List<GroupRule>();
            foreach (var groupRule in this.groupRules)
            {
                var tasks = this.taskMap.ContainsKey(groupRule.RuleKey) ? this.taskMap[groupRule.RuleKey] : null;
                decimal groupRuleQty = groupRule.Qty;
                List<GroupTaskDataByQty> datas = new List<GroupTaskDataByQty>();
                if (tasks != null)
                {
                    foreach (var task in tasks)
                    {
                        // A task already at or above the group quantity has no room left and is
                        // skipped.
                        if (groupRuleQty <= task.TOTAL_TASK_QTY)
                        {
                            continue;
                        }

                        if (!this.IsTaskCanMerge(task, groupRule))
                        {
                            continue;
                        }

                        // The remaining room becomes the bucket's surplus; for example, Qty 10
                        // with TOTAL_TASK_QTY 4 leaves 6.
                        datas.Add(new GroupTaskDataByQty(groupRuleQty - task.TOTAL_TASK_QTY, new List<ITaskData>(), task));
                    }
                }

                // 分组
                foreach (var taskData in groupRule.TaskDatas)
                {
                    decimal qty = taskData.GetTaskQty();
                    // An item larger than the group quantity fits no bucket, so it is left out and
                    // later marked unmatched.
                    if (qty > groupRule.Qty)
                    {
                        continue;
                    }

                    // This is first fit: existing-task buckets come first, in load order. With Qty
                    // 10 and one task at 4, items of 5, 3 and 2 go as follows. The 5 goes into the
                    // task bucket (6 to 1). The 3 opens a new bucket (10 to 7). The 2 also goes
                    // into the new bucket (7 to 5).
                    var hasItem = datas.FirstOrDefault(n => n.SurplusQty >= qty);
                    if (hasItem == null)
                    {
                        // A new bucket has no existing task, so no map entry is added for it and
                        // MatchTask returns null for its group.
                        hasItem = new GroupTaskDataByQty(groupRuleQty, new List<ITaskData>(), null);
                        datas.Add(hasItem);
                    }

                    hasItem.SurplusQty -= qty;
                    hasItem.TaskDatas.Add(taskData);
                }

                // 返回 groupRule
                foreach (var dataQty in datas)
                {
                    // Existing-task buckets that received no items produce no group.
                    if (dataQty.TaskDatas.Count == 0)
                    {
                        continue;
                    }

                    var returnRule = new GroupRule { RuleKey = groupRule.RuleKey, TaskDatas = dataQty.TaskDatas };
                    result.Add(returnRule);
                    if (dataQty.Task != null)
                    {
                        this.groupTaskMap.Add(returnRule, dataQty.Task);
                    }
                }

            }

            return result;
        }

        public override void SendTask(DeviceInteractiveTaskBase deviceInteractiveTask, string operation, DeviceInteractiveTaskOptions options, Dictionary<string, object> masters, List<ITaskData> waitPushData)
        {
            base.SendTask(deviceInteractiveTask, operation, options, masters, waitPushData);

            // 释放没用使用的任务
            if (this.taskMap != null && this.taskMap.Count > 0)
            {
                // Every task that PreLoadTask locked is passed to ReleaseToNewTask once base
                // sending is done, whether or not a split was assigned to it.
                foreach (var task in this.taskMap.SelectMany(n => n.Value))
                {
                    repo.ReleaseToNewTask(task);
                }
            }
        }

        protected class GroupRuleWithQty : GroupRule
        {
            public decimal Qty { get; set; }
        }

        /// <summary>
        /// Represents one bucket: its remaining capacity, the items placed in it, and the existing
        /// task it extends, or null.
        /// </summary>
        protected class GroupTaskDataByQty
        {
            public GroupTaskDataByQty(decimal surplusQty, List<ITaskData> taskDatas, device_interactive_task task)
            {
                this.SurplusQty = surplusQty;
                this.TaskDatas = taskDatas;
                this.Task = task;
            }

            public device_interactive_task Task { get; set; }
            public List<ITaskData> TaskDatas { get; set; }
            public decimal SurplusQty { get; set; }
        }

    }
}
