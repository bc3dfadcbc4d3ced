/*
 * A carrier waybill record for a warehouse, tied to a shipping order, packing id and carton
 * number, with print template, sub order, active flag, audit fields and user-defined fields.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class CarrierWayBillEditDTO
    {
        public string CARRIER_ID { get; set; }
        public string CARTON_NO { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CW_UDF10 { get; set; }
        public string CW_UDF5 { get; set; }
        public string CW_UDF6 { get; set; }
        public string CW_UDF7 { get; set; }
        public string CW_UDF8 { get; set; }
        public string CW_UDF9 { get; set; }
        public string IS_ACTIVE { get; set; }
        public string PRINT_TEMPLATE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        public string SUB_ORDER { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        /// <summary>
        /// WAYBILL_NO and CARTON_NO are plain strings; nothing in this type checks their pairing.
        /// </summary>
        public string WAYBILL_NO { get; set; }
        public string WH_ID { get; set; }
    }
}
