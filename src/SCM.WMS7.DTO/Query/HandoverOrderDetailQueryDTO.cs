/*
 * Holds one order line on a handover. It carries shipping, external order and case ids, waybill,
 * customer contact, order status, total quantity and weight, EDI sync flag and remark.
 */
namespace SCM.WMS7.DTO.Query
{
    public class HandoverOrderDetailQueryDTO
    {
        public string CASE_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string CUSTOMER_PHONE { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string HANDOVER_ID { get; set; }
        public string HANDOVER_LABEL { get; set; }
        public string IS_EDI_SYNC { get; set; }
        public decimal LINE_ID { get; set; }
        /// <summary>
        /// ORDER_STATUS_SC is an int here, while the header's HANDOVER_STATUS is a string.
        /// </summary>
        public int ORDER_STATUS_SC { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SOC_REMARK { get; set; }
        public decimal TOTAL_ORDER_QTY { get; set; }
        public string WAYBILL_NO { get; set; }
        public decimal WEIGHT { get; set; }
    }
}
