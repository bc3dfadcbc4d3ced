/*
 * Repository interface for constraints_detail rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.Repository
{
    public interface IConstraintsDetailRepository : IRepository<constraints_detail>
    {
    }
}
