/*
 * Holds one packed-carton line with carton number, type and status, nullable carton quantity,
 * weight and packing quantity, and the owner, order, packing and SKU ids. CARTON_STATUS is a
 * non-nullable int that reads 0 when unset.
 */
namespace SCM.WMS7.DTO.Query
{
    public class VShippingPackingDetailListQueryDTO
    {
        public string CARTON_NO { get; set; }
        public decimal? CARTON_QTY { get; set; }
        public int CARTON_STATUS { get; set; }
        public string CARTON_TYPE { get; set; }
        public decimal? CARTON_WEIGHT { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PACKING_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
