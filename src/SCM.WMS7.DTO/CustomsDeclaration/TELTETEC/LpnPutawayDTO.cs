/*
 * Describes putting one LPN away at an LpnPosition for a receipt, with a GUID, the confirming user
 * and the device type used.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.TELTETEC
{
    public class LpnPutawayDTO
    {
        public string GUID { get; set; }
        public string LPN_ID { get; set; }
        public LpnPosition LPN_POSITION { get; set; }
        public string RECEIPT_ID { get; set; }
        public string CONFIRM_BY { get; set; }
        public string OPERATION_DEVICE_TYPE { get; set; }
    }
}
