/*
 * Extends the allocate data processor with a setter for a rule-based allocation inventory
 * provider.
 */
using SCM.WMS7.Service.Outbound.Inv;

namespace SCM.WMS7.Service.Outbound.Allocate
{
    public interface IAllocateDataProcessorByRule : IAllocateDataProcessor
    {
        void SetAllocateRuleInvProvide(IAllocationRuleInvProvide ruleInvProvide);
    }
}
