// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Query
{
    public class BillingDataPrintSiteQueryDTO
    {
        public string AUTHORIZED_USERS { get; set; }
        public string PRINT_SITE_NO { get; set; }
    }
}
