namespace SCM.WMS7.DTO.Api.ZenbeLor
{
    public class StockUpDetailDto
    {
    }
}
