// Part of the stand-ins for the other systems of the suite (configuration service): one billing party's invoice
// data (its invoice and cancellation interface addresses, tax number), with the IS_ACTIVE flag a search of them
// filters on. The configuration service's own master data: no call of the service sends it, so the host's settings
// list it (Suite:BillingParties).
using SCM.Configration.DTO.Edit;

namespace SCM.StandIns
{
    public class SuiteBillingData : BillingDataEditDTO
    {
        public string IS_ACTIVE { get; set; }
    }
}
