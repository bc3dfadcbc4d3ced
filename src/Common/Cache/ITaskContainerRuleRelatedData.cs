/*
 * Task container rule cache on the single-type rule contract, adding container rule categories and
 * container task limits.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ITaskContainerRuleRelatedData
        :IRuleRelatedData<task_container_rule>
    {
        List<ContainerRuleCategory> Categories { get; }
        List<ContainerTaskLimit> ContainerLimits { get; }

    }

}
