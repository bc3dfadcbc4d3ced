/*
 * One imported serial line tied to a shipping order, with owner, SKU details, external order id
 * and serial number.
 */
using SCM.WMS7.DTO.Enum;
namespace SCM.WMS7.DTO.Other
{
    public class ImportShippingSerialDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        /// <summary>
        /// ORDER_STATUS_SC is a plain int, so an unset status reads as zero.
        /// </summary>
        public int ORDER_STATUS_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string SERIAL_NO { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_PROPERTY { get; set; }
    }
}
