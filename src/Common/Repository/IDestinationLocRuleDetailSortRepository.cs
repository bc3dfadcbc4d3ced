/*
 * Repository interface for destination_loc_rule_sort rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.Repository
{
    public interface IDestinationLocRuleDetailSortRepository : global::SCM.WMS7.Service.Common.Repository.IRepository<destination_loc_rule_sort>
    {
    }
}
