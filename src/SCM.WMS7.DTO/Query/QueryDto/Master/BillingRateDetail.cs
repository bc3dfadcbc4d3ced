namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public class BillingRateDetail
    {
    }
}
