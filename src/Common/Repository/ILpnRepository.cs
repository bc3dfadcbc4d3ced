/*
 * Repository interface for lpn rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.Repository
{
    public interface ILpnRepository : IRepository<lpn>
    {
    }
}
