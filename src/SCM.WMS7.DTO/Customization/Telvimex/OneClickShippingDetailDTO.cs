namespace SCM.WMS7.DTO.Customization.Telvimex
{
    /// <summary>A line of a one-click shipping request: the order line (external line and SKU), its quantity and lot.</summary>
    public class OneClickShippingDetailDTO
    {
        public decimal? ExternalLineId { get; set; }
        public string SkuId { get; set; }
        public decimal? Qty { get; set; }
        public string ExternalLot { get; set; }
        public string Lotattr01 { get; set; }
    }
}
