/*
 * Two rules group pending device tasks by a composite key built with
 * CommonMethod.GenerateUniqueKey. The first keys on source location, target location, owner and
 * sku; the second keys on source location, target location and case id. Each group becomes a
 * GroupRule whose RuleKey is the key and whose TaskDatas hold that group's tasks.
 */
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other.DeviceInteractiveTask;
using SCM.WMS7.Controllers;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Rule
{
    /// <summary>
    /// 按起始库位、目标库位、货主、商品分组
    /// </summary>
    public class DeviceInteractiveTaskLocSkuRule : DeviceInteractiveTaskRuleKeyRule
    {
        public DeviceInteractiveTaskLocSkuRule(IDeviceInteractiveTaskRepository repo, IDeviceTaskRuleRelatedData ruleData) : base(repo, ruleData)
        {
        }

        protected override List<DeviceInteractiveTaskRule.GroupRule> GroupByRule(List<ITaskData> waitPushData)
        {
            // Every task lands in exactly one group. Example: two tasks from A1 to B1 with the
            // same owner and sku form one rule with two tasks, while a third task differing only
            // in sku forms its own rule.
            return waitPushData.GroupBy(n => CommonMethod.GenerateUniqueKey(n.GetLoc(), n.GetToLoc(), n.GetOwnerId(), n.GetSkuId())).Select(n => new
            DeviceInteractiveTaskRule.GroupRule
            {
                RuleKey = n.Key,
                TaskDatas = n.ToList()
            }).ToList();
        }
    }

    /// <summary>
    /// 找到相同位置相识箱号的值
    /// </summary>
    public class DeviceInteractiveTaskLocWholCaseRule : DeviceInteractiveTaskRuleKeyRule
    {

        public DeviceInteractiveTaskLocWholCaseRule(IDeviceInteractiveTaskRepository repo, IDeviceTaskRuleRelatedData ruleData) : base(repo, ruleData)
        {
        }



        protected override List<DeviceInteractiveTaskRule.GroupRule> GroupByRule(List<ITaskData> waitPushData)
        {
            // Tasks whose case id is null or empty after GetRealString are dropped rather than
            // grouped together under a blank case. The key itself uses the raw GetCaseId value,
            // not the cleaned one.
            return waitPushData.Where(n => !string.IsNullOrEmpty(CommonMethod.GetRealString(n.GetCaseId()))).GroupBy(n => CommonMethod.GenerateUniqueKey(n.GetLoc(), n.GetToLoc(), n.GetCaseId())).Select(n => new
                DeviceInteractiveTaskRule.GroupRule
                {
                    RuleKey = n.Key,
                    TaskDatas = n.ToList()
                }).ToList();
        }
    }
}
