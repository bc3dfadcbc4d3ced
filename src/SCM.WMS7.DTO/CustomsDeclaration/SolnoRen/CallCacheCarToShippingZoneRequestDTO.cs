/*
 * Request for an LPN and shipping orders, with a status and two UDF values; ShippingOrderIds is a
 * single string, not a list.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public class CallCacheCarToShippingZoneRequestDTO
    {
        public string LPN { get; set; }
        public string ShippingOrderIds { get; set; }
        public string ShippingOrderStatus { get; set; }
        public string UDF1 { get; set; }
        public string UDF10 { get; set; }
    }
}
