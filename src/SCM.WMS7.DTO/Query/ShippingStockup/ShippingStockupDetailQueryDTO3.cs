/*
 * Declares no members, so an instance holds no data of its own.
 */
namespace SCM.WMS7.DTO.Query.ShippingStockup
{
    public class ShippingStockupDetailQueryDTO3
    {
    }
}
