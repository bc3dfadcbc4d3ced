/*
 * Repository interface for task_container_rule rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.EFEx
{
    public interface ITaskContainerRuleRepository : global::SCM.WMS7.Service.Common.Repository.IRepository<task_container_rule>
    {
    }
}
