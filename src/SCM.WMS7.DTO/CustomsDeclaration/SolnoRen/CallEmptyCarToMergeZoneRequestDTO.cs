/*
 * Shipping order ids in one string, an order status and two UDF values.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public class CallEmptyCarToMergeZoneRequestDTO
    {
        public string ShippingOrderIds { get; set; }
        public string ShippingOrderStatus { get; set; }
        public string UDF10 { get; set; }
        public string UDF11 { get; set; }
    }
}
