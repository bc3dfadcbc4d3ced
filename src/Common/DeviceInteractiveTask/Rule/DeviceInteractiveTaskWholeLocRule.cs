/*
 * Groups pending task data by the pair of source and destination location, so every item moving
 * between the same two locations shares one rule key.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Rule
{
    public class DeviceInteractiveTaskWholeLocRule : DeviceInteractiveTaskRuleKeyRule
    {
        public DeviceInteractiveTaskWholeLocRule(IDeviceInteractiveTaskRepository repo, IDeviceTaskRuleRelatedData ruleData) : base(repo, ruleData)
        {

        }

        protected override List<GroupRule> GroupByRule(List<ITaskData> waitPushData)
        {
            // Each distinct key from GenerateUniqueKey(GetLoc(), GetToLoc()) yields one GroupRule
            // holding all items with that key, in input order.
            return waitPushData
                                .GroupBy(n => CommonMethod.GenerateUniqueKey(n.GetLoc(), n.GetToLoc()))
                                .Select(n => new GroupRule()
                                {
                                    RuleKey = n.Key,
                                    TaskDatas = n.ToList(),
                                })
                                .ToList();
        }
    }
}
