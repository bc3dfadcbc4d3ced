/*
 * Base for device task grouping rules, where SendTask drives a fixed order. Subclasses turn
 * pending data into rule keys, existing device tasks with those keys are loaded and locked, and
 * subclasses regroup the data and pick an existing task per group. The strategy then sends each
 * group. Equipment must be set before SendTask, because the task search and the merge-status
 * lookup read it, and data that ends up in no group is marked unmatched against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Entities;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Services;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;

using Quantum.Framework.Core.StandardLib.Exceptions;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Rule
{
    /// <summary>
    /// 分组规则：
    /// 1、不同的设备不能混在一起
    /// 2、同一个设备必须按照装备的分组规则来进行分组
    /// 3、分组出来的数据必须跟新建的执行中的任务进行匹配，如果匹配则为主任务追加数据，如果不匹配则新建任务进行发送
    /// </summary>
    public abstract class DeviceInteractiveTaskRule
    {
        protected class GroupRule
        {
            public string RuleKey { get; set; }
            public List<ITaskData> TaskDatas { get; set; }
        }
        private IDeviceTaskRuleRelatedData ruleData;
        protected IDeviceInteractiveTaskRepository repo;
        /// <summary>
        /// This is handed to the strategy in SendTask and stays null unless SetCanMergeProcess was
        /// called first.
        /// </summary>
        private IDeviceTaskIsCanMergeProcess canMergeProcess;

        protected SCM.WMS7.Model.Models.equipment_management Equipment { get; private set; }
        protected string GroupData { get; private set; }

        public DeviceInteractiveTaskRule(IDeviceInteractiveTaskRepository repo, IDeviceTaskRuleRelatedData ruleData)
        {
            this.repo = repo;
            this.ruleData = ruleData;
        }

        public virtual void SendTask(DeviceInteractiveTaskBase deviceInteractiveTask, string operation, DeviceInteractiveTaskOptions options, Dictionary<string, object> masters, List<ITaskData> waitPushData)
        {
            var strategy = DeviceInteractiveStrategyFactory.CreateInstance(operation, deviceInteractiveTask, DeviceInteractiveTaskStrategy.All);
            List<string> ruleKeys = this.GetRuleKeys(waitPushData);
            if (ruleKeys.Count == 0)
            {
                // 如果找不到 任务匹配的规则，则要把其他数据相关的信息都要带出来。
                this.SetNoMatchTask(waitPushData);
                return;
            }

            //预查区间指定的任务，所有设备只管理自己创建的任务
            this.PreLoadTask(deviceInteractiveTask, operation, ruleKeys);
            // 设置策略可以合并的过程
            strategy.SetCanMergeProcess(this.canMergeProcess);

            // Regrouping happens after preload so that subclasses can match data against the
            // locked tasks.
            var groupRules = this.GroupByRule();
            // Registered once with no task; UsingTask below switches the target for each group,
            // receiving null when MatchTask found no existing task.
            deviceInteractiveTask.RegisterTaskInfo(operation, options, null);
            List<ITaskData> hasUsing = new List<ITaskData>();
            foreach (var groupRule in groupRules)
            {
                var task = this.MatchTask(groupRule);
                deviceInteractiveTask.UsingTask(task);
                deviceInteractiveTask.SetDeviceInfo(groupRule.RuleKey, this.Equipment);
                strategy.SendTask(masters, groupRule.TaskDatas);
                hasUsing.AddRange(groupRule.TaskDatas);
            }

            // Except uses default equality, so items that went into no group, such as those a
            // subclass filtered out, are marked unmatched here.
            if (hasUsing.Count != waitPushData.Count)
            {
                this.SetNoMatchTask(waitPushData.Except(hasUsing));

            }

        }

        protected void SetNoMatchTask(IEnumerable<ITaskData> waitPushData)
        {
            foreach (var item in waitPushData)
            {
                item.SetNoMatchTask(this.Equipment);
            }
        }


        /// <summary>
        /// 子类实现，任务匹配
        /// </summary>
        protected abstract device_interactive_task MatchTask(GroupRule groupRule);

        protected abstract List<string> GetRuleKeys(List<ITaskData> waitPushData);

        protected abstract List<GroupRule> GroupByRule();

        /// <summary>
        /// A task can take more data only while it is still New or its execute mode is
        /// New_Dispatch; subclasses add their own conditions on top of this.
        /// </summary>
        protected virtual bool IsTaskCanMerge(device_interactive_task device_interactive_task, GroupRule groupRule)
        {
            if (device_interactive_task.EXECUTE_STATUS == DeviceExcuteStatus.New.Ordinal())
            {
                return true;
            }

            if (device_interactive_task.TASK_EXECUTE_MODE == TaskExecuteMode.New_Dispatch.OrdinalCode())
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Tasks whose lock fails are removed, so grouping only sees tasks that this call disabled
        /// through the repository.
        /// </summary>
        protected virtual List<device_interactive_task> PreLoadTask(DeviceInteractiveTaskBase deviceInteractiveTask, string operation, List<string> strategyKeys)
        {
            var tasks = this.LoadTasks(deviceInteractiveTask, operation, strategyKeys);
            var lockFails = new List<device_interactive_task>();
            foreach (var task in tasks)
            {
                // 预锁定一下任务，等待程序去修改
                if (!LockTask(task))
                {
                    lockFails.Add(task);
                    continue;
                }
            }

            tasks.RemoveAll(lockFails);
            return tasks;
        }

        private List<device_interactive_task> LoadTasks(DeviceInteractiveTaskBase deviceInteractiveTask, string operation, List<string> ruleKeys)
        {
            string module = deviceInteractiveTask.Module.ToString();
            List<int> taskExecuteStatus = this.GetMergeStatus(module);
            // An empty status list means merging is off for this module, so the repository search
            // is skipped.
            if (taskExecuteStatus.Count == 0)
            {
                return new List<device_interactive_task>();
            }

            // Candidates must match this equipment's module, operation, device code and execution
            // way, be in an allowed status, and carry one of the current rule keys.
            return repo.Search(n => n.MODULE == module &&
                n.TASK_TYPE == operation &&
                taskExecuteStatus.Contains(n.EXECUTE_STATUS) &&
                n.DEVICE_TYPE == Equipment.EQUIPMENT_CODE &&
                n.DEVICE_OPERATION== Equipment.EXECUTION_WAY &&
                ruleKeys.Contains(n.DEVICE_RULE_KEY));
        }

        private List<int> GetMergeStatus(string module)
        {
            // Reads the equipment's task rule for this module, keeping active rows only; just the
            // first detail is used.
            ruleData.Register(Equipment.DEVICE_TASK_RULE_ID, n => n.MODULE == module);
            ruleData.SetActiveOnly();
            var rule = ruleData.GetDetails().FirstOrDefault();

            if (rule == null)
            {
                // With no rule configured, only New tasks are merge candidates.
                return new List<int> { TaskStatus.New.Ordinal() };
            }
            else
            {
                if (!string.IsNullOrEmpty(rule.TASK_MERGE_STATUS))
                {
                    // TASK_MERGE_STATUS is a comma list such as 10,20, and any entry that fails to
                    // parse becomes 0.
                    return rule.TASK_MERGE_STATUS.Split(',').Select(n =>
                    {
                        int mergeState = 0;
                        int.TryParse(n, out mergeState);
                        return mergeState;
                    }).ToList();
                }
            }

            // A rule whose TASK_MERGE_STATUS is empty turns merging off.
            return new List<int>();
        }

        /// <summary>
        /// Locking is done by disabling the task in the repository; a false result drops the task
        /// from the candidates.
        /// </summary>
        protected bool LockTask(device_interactive_task task)
        {
            return repo.DisabledTask(task);
        }

        public void SetEquipment(equipment_management equipment)
        {
            this.Equipment = equipment;
        }

        public void SetCanMergeProcess(IDeviceTaskIsCanMergeProcess canMergeProcess)
        {
            this.canMergeProcess = canMergeProcess;
        }

        public virtual Dictionary<string, List<ITaskData>> GenerateProcessData(List<SCM.WMS7.DTO.Other.DeviceInteractiveTask.PushDataGroupLoc> pushDataGroupLocs)
        {
            // Push data groups that share a location are combined into one list per location key
            // rather than rejected as duplicates.
            return pushDataGroupLocs.GroupBy(g => g.Loc).ToDictionary(t => t.Key, v => v.SelectMany(s => s.Data).ToList());
        }
    }
}
