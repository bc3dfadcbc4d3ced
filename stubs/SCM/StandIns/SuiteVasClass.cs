// Part of the stand-ins for the other systems of the suite (configuration service): one VAS class as the
// host's settings list it (section "Suite:VasClasses"), with the IS_ACTIVE flag a search of the classes filters on.
using SCM.Configration.DTO.Query;

namespace SCM.StandIns
{
    public class SuiteVasClass : VasClassQueryDTO
    {
        public string IS_ACTIVE { get; set; }
    }
}
