/*
 * Records one LPN pick by pick id and shipping order id, with the operating device type and who
 * picked it.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.TELTETEC
{
    public class LpnPickDTO
    {
        public string LPN_ID { get; set; }
        public string PICK_ID { get; set; }
        public string SHIPING_ORDER_ID { get; set; }
        public string OPERATION_DEVICE_TYPE { get; set; }
        public string PICKED_BY { get; set; }
    }
}
