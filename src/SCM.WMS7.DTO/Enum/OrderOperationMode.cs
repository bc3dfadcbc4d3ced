/*
 * AssemblyOrder is 0 and the default; ShippingOrder is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum OrderOperationMode
    {
        AssemblyOrder,
        ShippingOrder,
    }
}
