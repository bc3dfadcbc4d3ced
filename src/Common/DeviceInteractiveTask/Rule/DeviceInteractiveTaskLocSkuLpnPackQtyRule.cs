/*
 * Pins the pack-level matching rule to level "4" and passes every service straight to
 * DeviceInteractiveTaskMatchPackLevelRule unchanged.
 */
using SCM.WMS7.Controllers;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;
using SCM.WMS7.Service.IService;
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Rule
{
    public class DeviceInteractiveTaskLocSkuLpnPackQtyRule : DeviceInteractiveTaskMatchPackLevelRule
    {
        public DeviceInteractiveTaskLocSkuLpnPackQtyRule(CacheOwnerInfo ownerInfo, ISkuPackService skuPackService, IDeviceInteractiveTaskRepository repo, IDeviceTaskRuleRelatedData ruleData) : base(ownerInfo, skuPackService, repo,ruleData)
        {
        }
        /// <summary>
        /// This value is the only thing that separates this rule from the case rule, which returns
        /// "3".
        /// </summary>
        protected override string PackLevel => "4";
    }
}
