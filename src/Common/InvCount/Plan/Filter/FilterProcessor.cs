/*
 * Fixes the filter order: type-based exclusion runs first, then the cycle filter shares what
 * remains over the plan's runs.
 */
namespace SCM.WMS7.Service.Common.InvCount.Plan.Filter
{
    public class FilterProcessor : CompositeFilterProcessor
    {
        public FilterProcessor(FilterByInvCountTypeProcessor filterByInvCountTypeProcessor,FilterByCyclePeriodProcessor filterByCyclePeriodProcessor)
        {
            this.Add(filterByInvCountTypeProcessor);
            this.Add(filterByCyclePeriodProcessor);
        }
    }
}
