/*
 * Repository interface for task_assign_rule_set rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.EFEx
{
    public interface ITaskAssignRuleSettingRepository : global::SCM.WMS7.Service.Common.Repository.IRepository<task_assign_rule_set>
    {
    }
}
