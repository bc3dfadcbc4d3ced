/*
 * Repository interface for abnormal_work_order_detail rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.EFEx
{
    public interface IAbnormalWorkOrderDetailRepository : global::SCM.WMS7.Service.Common.Repository.IRepository<abnormal_work_order_detail>
    {
    }
}
