namespace SCM.WMS7.DTO.Api.ShippingTool.v9
{
    public class DistributeDetailQuerySummarySkuDTO
    {
    }
}
