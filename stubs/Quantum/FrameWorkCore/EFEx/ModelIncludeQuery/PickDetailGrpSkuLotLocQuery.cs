// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.ModelIncludeQuery), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.EFEx.ModelIncludeQuery
{
    using global::System.Collections.Generic;

    /// <summary>Pick lines grouped by owner, SKU, external lot and location, with their orders and picks.</summary>
    public class PickDetailGrpSkuLotLocQuery
    {
        public List<string> SHIPPING_ORDER_IDS { get; set; }
        public List<string> PICK_IDS { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string LOC { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string ZONE_ID { get; set; }
        public string IS_WEIGHTED { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public decimal? ALLOCATED_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? REVIEWED_QTY { get; set; }
        public decimal? REMNANT_TS_QTY { get; set; }
        public string REMNANT_TS_LOC { get; set; }
    }
}
