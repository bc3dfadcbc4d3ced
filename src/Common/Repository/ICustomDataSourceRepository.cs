/*
 * Repository interface for custom_data_source rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.Repository
{
    public interface ICustomDataSourceRepository : global::SCM.WMS7.Service.Common.Repository.IRepository<custom_data_source>
    {
    }
}
