/*
 * Repository interface for customized_function rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.Repository
{
    public interface ICustomizedFunctionRepository : global::SCM.WMS7.Service.Common.Repository.IRepository<customized_function>
    {
    }
}
