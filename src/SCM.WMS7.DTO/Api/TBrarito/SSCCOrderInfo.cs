/*
 * Declares an empty class, so an instance carries no data and serializes as an empty object.
 */
namespace SCM.WMS7.DTO.Api.TBrarito
{
    public class SSCCOrderInfo
    {
    }
}
