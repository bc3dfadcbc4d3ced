namespace SCM.WMS7.DTO.CustomerDTO.Query
{
    public class BillingReceivableAdjustDTO
    {
    }
}
