/*
 * Repository interface for consumables_match_rule_setting rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.Repository
{
    public interface IConsumablesMatchRuleSettingRepository : IRepository<consumables_match_rule_setting>
    {
    }
}
