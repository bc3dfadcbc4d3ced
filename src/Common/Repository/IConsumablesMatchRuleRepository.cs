/*
 * Repository interface for consumables_match_rule rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.Repository
{
    public interface IConsumablesMatchRuleRepository : IRepository<consumables_match_rule>
    {
    }
}
