/*
 * Summarises one receipt line per SKU and pack as totals ordered, distributed, shipped, closed and
 * cancelled. All totals are nullable, so a consumer must treat null apart from zero.
 */
namespace SCM.WMS7.DTO.Api.ShippingTool.v9
{
    public class DistributeDetailQuerySummaryQuantityDTO
    {
        public decimal? LINE_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_ID { get; set; }
        public decimal? TOTAL_CANCEL_QTY { get; set; }
        public decimal? TOTAL_CLOSED_QTY { get; set; }
        public decimal? TOTAL_DISTRIBUTED_QTY { get; set; }
        public decimal? TOTAL_ORDER_QTY { get; set; }
        public decimal? TOTAL_SHIPPED_QTY { get; set; }
        public string UOM_ID { get; set; }
    }
}
