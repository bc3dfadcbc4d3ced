/*
 * Groups pending device tasks by the location group of each task's matched equipment location,
 * with group data read from the location cache. Both entry points first register every source and
 * target location id with the cache through PreLocation, and only then call Group, which looks
 * locations up. GroupByRule hands the groups back to the base rule as GroupRule entries.
 * GenerateProcessData flattens the pushed groups and returns a map from location group to its
 * tasks. Tasks whose matched location is unknown or has no group are dropped.
 */
using SCM.WMS7.DTO.Other.DeviceInteractiveTask;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;
using System.Collections.Generic;
using System.Linq;
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Rule
{
    /// <summary>
    /// 按设备匹配库位所属的库位组分组
    /// </summary>
    public class DeviceInteractiveTaskLocGroupRule : DeviceInteractiveTaskRuleKeyRule
    {
        private CacheLocationData locationRelatedData;
        public DeviceInteractiveTaskLocGroupRule(IDeviceInteractiveTaskRepository repo,IDeviceTaskRuleRelatedData ruleData, CacheLocationData locationRelatedData) : base(repo,ruleData)
        {
            this.locationRelatedData = locationRelatedData;
        }



        protected override List<DeviceInteractiveTaskRule.GroupRule> GroupByRule(List<ITaskData> waitPushData)
        {
            PreLocation(waitPushData);
            return Group(waitPushData);
        }

        private List<DeviceInteractiveTaskRule.GroupRule> Group(List<ITaskData> waitPushData)
        {
            // The Where removes tasks whose matched location is missing or has an empty LOC_GROUP,
            // so the GroupBy can dereference the location without a null check. Example: tasks
            // matched to A1 and A2, both in group G1, plus one matched to B1 with no group, give
            // one rule G1 holding two tasks.
            return waitPushData.Where(w => !string.IsNullOrEmpty(this.locationRelatedData.GetLocation(w.GetMatchEquipmentLoc())?.LOC_GROUP)).GroupBy(n => this.locationRelatedData.GetLocation(n.GetMatchEquipmentLoc()).LOC_GROUP).Select(n => new DeviceInteractiveTaskRule.GroupRule
            {
                RuleKey = n.Key,
                TaskDatas = n.ToList()
            }).ToList();
        }

        public override Dictionary<string, List<ITaskData>> GenerateProcessData(List<PushDataGroupLoc> pushDataGroupLocs)
        {
          // SelectMany does not remove duplicates, so a task present in two pushed groups is
          // grouped twice.
          var datas=  pushDataGroupLocs.SelectMany(s => s.Data).ToList();
            this.PreLocation(datas);
            // ToDictionary cannot meet a duplicate key here, because GroupBy already yields
            // exactly one group per LOC_GROUP.
            Dictionary<string, List<ITaskData>> map = this.Group(datas).ToDictionary(t => t.RuleKey, v => v.TaskDatas);

            return map;
        }

        private void PreLocation(List<ITaskData> waitPushData)
        {
            // Null and empty ids are skipped and duplicates removed, so a task moving from A1 to
            // A1 registers A1 only once.
            List<string> locIds =waitPushData.SelectMany(s => new string[] {s.GetLoc(), s.GetToLoc() }).Where(w=>!string.IsNullOrEmpty(w)).Distinct().ToList();
            locationRelatedData.RegisterIds(locIds);

        }
    }
}
