/*
 * Repository interface for slotting_adj rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.Repository
{
    public interface ISlottingAdjRepository : IRepository<slotting_adj>
    {
    }
}
