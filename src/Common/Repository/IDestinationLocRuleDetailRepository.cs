/*
 * Repository interface for destination_loc_rule_detail rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.Repository
{
    public interface IDestinationLocRuleDetailRepository : IRepository<destination_loc_rule_detail>
    {
    }
}
