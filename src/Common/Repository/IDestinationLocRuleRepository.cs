/*
 * Repository interface for destination_loc_rule rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.Repository
{
    public interface IDestinationLocRuleRepository : global::SCM.WMS7.Service.Common.Repository.IRepository<destination_loc_rule>
    {
    }
}
