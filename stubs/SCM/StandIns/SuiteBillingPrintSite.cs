// Part of the stand-ins for the other systems of the suite (configuration service): one invoice print site of a
// billing party (BILLING_PARTY), with the users it serves. The configuration service's own master data: no call
// of the service sends it, so the host's settings list it (Suite:BillingPrintSites).
using SCM.Configration.DTO.Query;

namespace SCM.StandIns
{
    public class SuiteBillingPrintSite : BillingDataPrintSiteQueryDTO
    {
        public string BILLING_PARTY { get; set; }
    }
}
