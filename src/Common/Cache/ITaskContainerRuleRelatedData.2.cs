/*
 * Extends the single-rule cache for task container rules with two read-only lists: the condition
 * categories and the container task limits.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.LibraryCore.Infrastructure;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ITaskContainerRuleRelatedData : IRuleRelatedData<task_container_rule>
    {
        //条件类型
        List<ContainerRuleCategory> Categories { get; }

        //检查单容器任务剩余指标=0
        List<ContainerTaskLimit> ContainerLimits { get; }
    }
}
