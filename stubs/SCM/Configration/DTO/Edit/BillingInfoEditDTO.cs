// Stand-in for another system of the suite (SCM.Configration.DTO.Edit), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Edit
{
    public class BillingInfoEditDTO
    {
        public string INVOICE_TITLE { get; set; }
        public string TAX_NUMBER { get; set; }
        public string BANK_OF_DEPOSIT { get; set; }
        public string TAX_REGISTRATION_ADDRESS { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
