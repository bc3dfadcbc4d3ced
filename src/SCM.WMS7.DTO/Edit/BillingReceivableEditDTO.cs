namespace SCM.WMS7.DTO.Edit
{
    public class BillingReceivableEditDTO
    {
        public string BillingReceivableDetailLists { get; set; }
        public string PAYMENT_MODE { get; set; }
    }
}
