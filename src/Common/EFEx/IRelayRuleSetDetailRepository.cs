/*
 * Repository interface for relay_rule_set_detail rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.EFEx
{
    public interface IRelayRuleSetDetailRepository : global::SCM.WMS7.Service.Common.Repository.IRepository<relay_rule_set_detail>
    {
    }
}
