// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.DynamicSearch), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.EFEx.DynamicSearch
{
    /// <summary>A pick line as listed by order, location and SKU, with pallet and loose splits by the bottoming quantity.</summary>
    public class ShippingPickDetailQueryDTOEx
    {
        public string SHIPPING_ORDER_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string LOC { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? REVIEWED_QTY { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public decimal? PICK_BOTTOMING_QTY { get; set; }
        public decimal? PALLET_QTY { get; set; }
        public decimal? ZERO_QTY { get; set; }
    }
}
