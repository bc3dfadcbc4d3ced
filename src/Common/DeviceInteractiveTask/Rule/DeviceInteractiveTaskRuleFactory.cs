/*
 * Picks the grouping rule for a piece of equipment from its EXECUTION_WAY code and attaches the
 * equipment, which the rule needs before SendTask. Only the two pack-quantity rules receive the
 * owner cache and pack service, and only the location-group rule receives the location data.
 */
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Services;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Rule
{
    public class DeviceInteractiveTaskRuleFactory
    {
        public static DeviceInteractiveTaskRule CreateRule(CacheOwnerInfo ownerInfo, ISkuPackService skuPackService, equipment_management equ, IDeviceInteractiveTaskRepository repo, IDeviceTaskRuleRelatedData ruleData, CacheLocationData locationRelatedData)
        {
            DeviceInteractiveTaskRule rule = null;
            // Codes are compared as exact strings, so any other code, including null, leaves rule
            // null and the caller gets null back.
            switch (equ.EXECUTION_WAY)
            {
                case "10":
                    rule = new DeviceInteractiveTaskWholeLocRule(repo, ruleData);
                    break;
                case "20":
                    rule = new DeviceInteractiveTaskLocWholLpnRule(repo, ruleData);
                    break;
                case "30":
                    rule = new DeviceInteractiveTaskLocWholCaseRule(repo, ruleData);
                    break;
                case "40":
                    rule = new DeviceInteractiveTaskLocSkuLpnPackQtyRule(ownerInfo, skuPackService, repo, ruleData);
                    break;
                case "50":
                    rule = new DeviceInteractiveTaskLocSkuCasePackQtyRule(ownerInfo, skuPackService, repo, ruleData);
                    break;
                case "60":
                    rule = new DeviceInteractiveTaskLocSkuRule(repo, ruleData);
                    break;
                case "70":
                    rule = new DeviceInteractiveTaskLocGroupRule(repo, ruleData, locationRelatedData);
                    break;
            }

            // The equipment is attached here, so every returned rule can run its task search and
            // merge-status lookup without further setup.
            if (rule != null)
            {
                rule.SetEquipment(equ);
            }
            return rule;
        }

    }
}
