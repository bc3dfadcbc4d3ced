/*
 * Holds one carton line of a hand-label order: carton number, type, quantity and weight, with its
 * customer, shipping order, external order and waybill.
 */
namespace SCM.WMS7.DTO.Query
{
    public class HandLabelOrderDetailQueryDTO
    {
        public string CARTON_NO { get; set; }
        public decimal? CARTON_QTY { get; set; }
        public string CARTON_TYPE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string GUID { get; set; }
        public string HANDLABEL_ID { get; set; }
        /// <summary>
        /// LINE_ID is non-nullable, so it is 0 on a new instance, while CARTON_QTY and WEIGHT can
        /// be null.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string WAYBILL_NO { get; set; }
        public decimal? WEIGHT { get; set; }
        public string WH_ID { get; set; }
    }
}
