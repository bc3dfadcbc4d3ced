/*
 * A static class with no members, so it holds no state or behaviour.
 */
namespace SCM.WMS7.NetInvokeApi.Service.TransportOrder
{
    public static class CurrResult
    {
    }
}
