namespace SCM.WMS7.DTO.Api.ZenbeLor
{
    public class StockUpSkuDetailDto
    {
    }
}
