/*
 * Repository interface for slotting_adj_detail rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.EFEx
{
    public interface ISlottingAdjDetailRepository : global::SCM.WMS7.Service.Common.Repository.IRepository<slotting_adj_detail>
    {
    }
}
