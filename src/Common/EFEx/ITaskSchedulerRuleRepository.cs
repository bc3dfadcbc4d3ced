/*
 * Repository interface for task_scheduler_rule rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.EFEx
{
    public interface ITaskSchedulerRuleRepository : global::SCM.WMS7.Service.Common.Repository.IRepository<task_scheduler_rule>
    {
    }
}
