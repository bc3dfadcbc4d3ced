/*
 * Builds a task data provider from a rule detail and a workbench service.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider
{
    public interface ITaskDataProviderFactory
    {
        ITaskDataProvider CreateProvide(workstation_assignment_rule_detail detail, IWorkbenchService service);
    }
}
