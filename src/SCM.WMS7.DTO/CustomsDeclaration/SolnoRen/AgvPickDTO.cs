/*
 * Pick input that names a shipping order, a shipping container, a target LPN, an order area and a
 * staging area, all strings.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public class AgvPickDTO
    {
        public string OrderArea { get; set; }
        public string PlaceStagingArea { get; set; }
        public string ShipingOrderId { get; set; }
        public string ShippingContainerId { get; set; }
        public string ToLpn { get; set; }
    }
}
