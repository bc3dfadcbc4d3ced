/*
 * An empty class with no members, so its instances carry no data.
 */
namespace SCM.WMS7.DTO.WebAPI
{
    public class V_ShippingStockup
    {
    }
}
