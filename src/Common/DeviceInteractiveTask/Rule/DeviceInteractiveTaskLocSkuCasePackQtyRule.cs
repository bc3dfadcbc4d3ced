/*
 * Pins the pack-level matching rule to level "3" and passes every service straight to
 * DeviceInteractiveTaskMatchPackLevelRule unchanged.
 */
using SCM.WMS7.Controllers;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other.DeviceInteractiveTask;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;
using SCM.WMS7.Service.IService;
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Rule
{
    public class DeviceInteractiveTaskLocSkuCasePackQtyRule : DeviceInteractiveTaskMatchPackLevelRule
    {
        public DeviceInteractiveTaskLocSkuCasePackQtyRule(CacheOwnerInfo ownerInfo, ISkuPackService skuPackService, IDeviceInteractiveTaskRepository repo, IDeviceTaskRuleRelatedData ruleData) : base(ownerInfo, skuPackService, repo, ruleData)
        {
        }
        /// <summary>
        /// This value is the only thing that separates this rule from
        /// DeviceInteractiveTaskLocSkuLpnPackQtyRule, which returns "4".
        /// </summary>
        protected override string PackLevel => "3";
    }
}
