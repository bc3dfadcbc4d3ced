/*
 * Repository interface for location_converge_rule rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.EFEx
{
    public interface ILocationConvergeRuleRepository : global::SCM.WMS7.Service.Common.Repository.IRepository<location_converge_rule>
    {
    }
}
