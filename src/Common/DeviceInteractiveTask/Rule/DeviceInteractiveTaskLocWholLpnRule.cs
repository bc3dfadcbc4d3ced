/*
 * Groups pending task data by source location, target location and LPN, dropping entries without
 * an LPN. It also stops existing device tasks from taking more data when they are hand put-away
 * tasks with no parent, on top of the base merge check.
 */
using System.Collections.Generic;
using System.Linq;

using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Rule
{
    public class DeviceInteractiveTaskLocWholLpnRule : DeviceInteractiveTaskRuleKeyRule
    {
        public DeviceInteractiveTaskLocWholLpnRule(IDeviceInteractiveTaskRepository repo, IDeviceTaskRuleRelatedData ruleData)
            : base(repo, ruleData)
        {
        }

        protected override bool IsTaskCanMerge(device_interactive_task device_interactive_task, GroupRule groupRule)
        {
            if (!base.IsTaskCanMerge(device_interactive_task, groupRule))
            {
                return false;
            }

            // Reached only after the base check has accepted the task, so any other module or task
            // type keeps that acceptance.
            if (device_interactive_task.MODULE == Module.PutAway.Code() && device_interactive_task.TASK_TYPE == DeviceTaskType.IB_PA_HAND_NOPARENT.Code())
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        protected override List<GroupRule> GroupByRule(List<ITaskData> waitPushData)
        {
            // Entries whose LPN is null or empty after GetRealString join no group, so the base
            // SendTask later marks them as unmatched.
            return waitPushData.Where(n => !string.IsNullOrEmpty(n.GetLpnId().GetRealString()))
                .GroupBy(n => new string[] { n.GetLoc(), n.GetToLoc(), n.GetLpnId() }.GenerateUniqueKey())
                .Select(n => new GroupRule
                {
                    RuleKey = n.Key,
                    TaskDatas = n.ToList()
                }).ToList();
        }


    }
}
