using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.DTO.Workbench
{
    /// <summary>The SKU being picked at a workbench: its owner, its location and lot, and its pack.</summary>
    public class SkuPickDTO
    {
        public string OwnerId { get; set; }
        public string SkuId { get; set; }
        public string LocId { get; set; }
        public LotAttributeEditDTO Lot { get; set; }
        public string PackId { get; set; }
    }
}
