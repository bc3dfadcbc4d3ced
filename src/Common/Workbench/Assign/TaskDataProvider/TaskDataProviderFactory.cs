/*
 * Chooses the task data provider for a rule line, resolving the chosen type from the work context,
 * then gives it the line and service so its search and cache calls can run.
 */
using SCM.WMS7.Service.Common.Cache;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider
{
    public class TaskDataProviderFactory:ITaskDataProviderFactory
    {
        private IWmsWorkContext workContext;
        public TaskDataProviderFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }

        /// <summary>
        /// The line's own source: its API_ADDRESS (API), else its PROC_NAME (procedure), else the
        /// configured search; given the line and the workbench service.
        /// </summary>
        public ITaskDataProvider CreateProvide(SCM.WMS7.Model.Models.workstation_assignment_rule_detail detail, IWorkbenchService service)
        {
            TaskDataProviderBase provider;
            // An API address wins even when a procedure name is also set.
            if (!string.IsNullOrEmpty(detail.API_ADDRESS))
            {
                provider = workContext.Resolve<ExtendThirdParty.APITaskDataProvider>();
            }
            else if (!string.IsNullOrEmpty(detail.PROC_NAME))
            {
                provider = workContext.Resolve<ExtendThirdParty.ProcTaskDataProvider>();
            }
            else
            {
                provider = workContext.Resolve<ConfigureTaskDataProvider>();
            }
            // Providers read ruleDetail and service in GetTaskDatas, so both are set before the
            // provider leaves the factory.
            provider.SetRuleDetail(detail);
            provider.SetWorkbenchService(service);
            return provider;
        }
    }
}
