// Part of the stand-ins for the other systems of the suite (configuration service): one owner of its base data,
// in the form its owner searches answer (OwnerGID "TTID.DOMAIN.OwnerID", OwnerID, OwnerName). The configuration
// service's own master data: no call of the service sends it, so the host's settings list it (Suite:Owners).
namespace SCM.StandIns
{
    public class SuiteOwner
    {
        public string OwnerGID { get; set; }
        public string OwnerID { get; set; }
        public string OwnerName { get; set; }
    }
}
