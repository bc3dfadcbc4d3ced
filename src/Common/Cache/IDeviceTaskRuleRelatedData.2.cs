/*
 * Adds the device task rule's default rows to the generic rule-and-details cache.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IDeviceTaskRuleRelatedData : IRuleRelatedData<device_task_rule, device_task_rule_detail>
    {
        List<device_task_rule_default> GetDetailDataDefaults();
    }
}
