/*
 * Repository interface for slotting_adj_status rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.EFEx
{
    public interface ISlottingAdjStatusRepository : global::SCM.WMS7.Service.Common.Repository.IRepository<slotting_adj_status>
    {
    }
}
