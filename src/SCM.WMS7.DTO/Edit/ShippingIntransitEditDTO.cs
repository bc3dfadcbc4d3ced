/*
 * Holds an in-transit record's identifiers, status, owners and dates as plain settable properties
 * with no behaviour. Every member is a string or a nullable DateTime, so a field left unset reads
 * as null rather than as a default value.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingIntransitEditDTO
    {
        public string DEST_WHGID { get; set; }
        public string DEST_WHID { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public DateTime? INTRANSIT_DATE { get; set; }
        public string INTRANSIT_ID { get; set; }
        public string INTRANSIT_STATUS { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SUBMIT_BY { get; set; }
        public DateTime? SUBMIT_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
