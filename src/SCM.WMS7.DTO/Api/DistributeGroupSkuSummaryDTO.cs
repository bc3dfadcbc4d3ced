namespace SCM.WMS7.DTO.Api
{
    public class DistributeGroupSkuSummaryDTO
    {
        public string CustomerId { get; set; }
        public string SkuIds { get; set; }
    }
}
