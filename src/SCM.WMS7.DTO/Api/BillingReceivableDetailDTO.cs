namespace SCM.WMS7.DTO.Api
{
    public class BillingReceivableDetailDTO
    {
        public string ChargeTypeSc { get; set; }
        public string ChargeTypeName { get; set; }
    }
}
