// Stand-in for another system of the suite (SCM.Configration.DTO.Edit), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Edit
{
    public class BillingDataEditDTO
    {
        public string INVOICE_INTERFACE_URL { get; set; }
        public string INVOICE_C_INTERFACE_URL { get; set; }
        public string TAX_NUMBER { get; set; }
        public string BILLING_PARTY { get; set; }
    }
}
