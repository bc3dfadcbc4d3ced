/*
 * Describes a carrier request: a sender and a receiver of the same item type, plus shipper code,
 * express type and a subscribe flag held as strings.
 */
namespace SCM.WMS7.DTO.Api
{
    public class CarrierInterfaceRequest
    {
        public string IsSubscribe { get; set; }
        public CarrierInterfaceRequestItem Receiver { get; set; }
        public CarrierInterfaceRequestItem Sender { get; set; }
        public string ShipperCode { get; set; }
        public string ExpType { get; set; }
    }
}
