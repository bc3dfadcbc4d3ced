/*
 * Picks how tasks are grouped from the runtime type of the workbench service, checking
 * replenishment before putaway, and hands the chosen grouping the service before returning it.
 */
using SCM.WMS7.Service.Common.Cache;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDimension
{
    public class TaskDimensionFactory : ITaskDimensionFactory
    {
        private IWmsWorkContext workContext;
        public TaskDimensionFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }

        /// <summary>
        /// Replenishment tasks group by their to-location's location group, putaway task details by
        /// their suggested location's group; any other task stands alone.
        /// </summary>
        public ITaskDimension Create(SCM.WMS7.Model.Models.workstation_assignment_rule_detail ruleDetail, IWorkbenchService service)
        {
            TaskDimensionBase dimension;
            // A service implementing both interfaces gets the replenishment grouping, since that
            // check comes first.
            if (service is IReplenishmentWorkbenchService)
            {
                dimension = workContext.Resolve<ReplenishmentToLocGroupTaskDimension>();
            }
            else if (service is IPutawayTaskDetailWorkbenchService)
            {
                dimension = workContext.Resolve<PutawayTaskLocGroupTaskDimension>();
            }
            else
            {
                dimension = workContext.Resolve<SigleTaskDimension>();
            }
            // Grouping subclasses call service methods for order ids, so this must run before
            // Group.
            dimension.SetWorkbenchService(service);
            return dimension;
        }
    }
}
