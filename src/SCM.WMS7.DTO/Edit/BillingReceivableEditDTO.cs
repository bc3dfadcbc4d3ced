namespace SCM.WMS7.DTO.Edit
{
    public class BillingReceivableEditDTO
    {
        public List<BillingReceivableDetailEditDTO> BillingReceivableDetailLists { get; set; }
        public string PAYMENT_MODE { get; set; }
    }
}
