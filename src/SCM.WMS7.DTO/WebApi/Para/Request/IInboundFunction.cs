/*
 * An interface with no members, so implementing it requires no methods.
 */
namespace SCM.WMS7.DTO.WebApi.Para.Request
{
    public interface IInboundFunction
    {
    }
}
