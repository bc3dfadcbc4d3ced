/*
 * Repository interface for consumables_match_rule_detail rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.Repository
{
    public interface IConsumablesMatchRuleDetailRepository : IRepository<consumables_match_rule_detail>
    {
    }
}
