/*
 * Repository interface for task_assign_rule_set_detail rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.EFEx
{
    public interface ITaskAssignRuleSettingDetailRepository : global::SCM.WMS7.Service.Common.Repository.IRepository<task_assign_rule_set_detail>
    {
    }
}
