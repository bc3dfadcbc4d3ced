/*
 * Declares a factory that builds a task data provider from one assignment rule detail and the
 * workbench service.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Workbench.Assign;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider
{
    public interface ITaskDataProviderFactory
    {
        ITaskDataProvider CreateProvide(workstation_assignment_rule_detail detail, IWorkbenchService service);
    }
}
