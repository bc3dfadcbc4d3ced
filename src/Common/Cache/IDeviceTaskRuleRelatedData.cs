/*
 * Device task rule cache built on the generic rule-and-detail contract, adding the rule's default
 * rows.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IDeviceTaskRuleRelatedData
        :IRuleRelatedData<device_task_rule, device_task_rule_detail>
    {
        List<device_task_rule_default> GetDetailDataDefaults();
  }
}
