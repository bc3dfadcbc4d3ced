/*
 * Repository interface for order_change_history rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.EFEx
{
    public interface IOrderChangeHistoryRepository : global::SCM.WMS7.Service.Common.Repository.IRepository<order_change_history>
    {
    }
}
