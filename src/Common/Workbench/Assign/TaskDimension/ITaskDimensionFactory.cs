/*
 * Creates a task dimension grouper from a rule detail and a workbench service.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDimension
{
    public interface ITaskDimensionFactory
    {
        ITaskDimension Create(workstation_assignment_rule_detail ruleDetail, IWorkbenchService service);
    }
}
