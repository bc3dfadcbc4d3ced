// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.DynamicSearch), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.EFEx.DynamicSearch
{
    using global::System;

    /// <summary>A stock-up line as the handheld lists it: the stock-up columns plus pack, priority and case/loose splits.</summary>
    public class ShippingStockupDetailQueryDTOEx
    {
        public string SHIPPING_ORDER_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string WAVE_ID { get; set; }
        public string AREA_ID { get; set; }
        public string ZONE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string LOC { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public string LPN_ID { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string IS_SERIAL { get; set; }
        public string PRIORITY { get; set; }
        public string PRIORITY_NAME { get; set; }
        public int PRIORITY_SORT { get; set; }
        public string STOCKUP_STATUS_SC { get; set; }
        public string STOCKUP_STATUS_CODE { get; set; }
        public int ORDER_STATUS_SC { get; set; }
        public string ORDER_STATUS_SC_NAME { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public decimal? PICK_BOTTOMING_QTY { get; set; }
        public decimal? PALLET_QTY { get; set; }
        public decimal? ZERO_QTY { get; set; }
        public decimal? PICK_CASE_QTY { get; set; }
        public decimal? PICK_ZERO_QTY { get; set; }
        public decimal? WAITING_PICK_CASE_QTY { get; set; }
        public decimal? WAITING_PICK_ZERO_QTY { get; set; }
        public decimal? ORDER_SKU_PICK_CASE_QTY { get; set; }
        public decimal? ORDER_SKU_PICK_ZERO_QTY { get; set; }
        public decimal? STOCKUP_CASE_QTY { get; set; }
        public decimal? STOCKUP_ZERO_QTY { get; set; }
    }
}
