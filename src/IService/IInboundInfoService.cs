/*
 * Declares IInboundInfoService, an interface with no members, so any class can implement it.
 */
namespace SCM.WMS7.Service.IService
{
    public interface IInboundInfoService
    {
    }
}
