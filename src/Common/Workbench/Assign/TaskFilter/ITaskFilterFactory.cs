/*
 * Selects a task filter from a workstation assignment rule detail.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskFilter
{
    /// <summary>
    /// 过滤器工厂
    /// </summary>
    public interface ITaskFilterFactory
    {
        ITaskFilter CreateFilter(workstation_assignment_rule_detail ruleDetail);
    }
}
