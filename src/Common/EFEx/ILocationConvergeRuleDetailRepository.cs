/*
 * Repository interface for location_converge_rule_detail rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.EFEx
{
    public interface ILocationConvergeRuleDetailRepository : global::SCM.WMS7.Service.Common.Repository.IRepository<location_converge_rule_detail>
    {
    }
}
