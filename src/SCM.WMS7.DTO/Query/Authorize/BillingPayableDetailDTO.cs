namespace SCM.WMS7.DTO.Query.Authorize
{
    public class BillingPayableDetailDTO
    {
    }
}
