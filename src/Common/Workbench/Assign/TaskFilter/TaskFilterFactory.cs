using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskFilter
{
    /// <summary>
    /// Holds the work context for building task filters.
    /// </summary>
    public class TaskFilterFactory : ITaskFilterFactory
    {
        private IWmsWorkContext workContext;
        public TaskFilterFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }

        /// <summary>
        /// For the rule's module: replenishment keeps the tasks whose to-location has a location
        /// group (as ReplenishmentToLocGroupTaskDimension groups them); other modules keep all.
        /// </summary>
        public ITaskFilter CreateFilter(workstation_assignment_rule_detail ruleDetail)
        {
            var module = workContext.Resolve<SCM.WMS7.Service.Common.Cache.Rule.IWorkstationAssignmentRuleRelatedData>().GetOrder()?.MODULE;
            if (module.ToEnum<SCM.WMS7.DTO.Enum.Module>() == SCM.WMS7.DTO.Enum.Module.REPLENISHMENT)
            {
                return workContext.Resolve<ReplenishmentToLocGroupTaskFilter>();
            }
            return workContext.Resolve<NullTaskFilter>();
        }
    }
}
