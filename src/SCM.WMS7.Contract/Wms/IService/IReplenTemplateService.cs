/*
 * Service interface with no members, so it asks nothing of implementers.
 */
namespace SCM.WMS7.Contract.Wms.IService
{
    public interface IReplenTemplateService
    {
    }
}
