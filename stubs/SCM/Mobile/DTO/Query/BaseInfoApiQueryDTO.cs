// Stand-in for another system of the suite (SCM.Mobile.DTO.Query), which can't be had: declared from its uses in src/.
using SCM.Configration.DTO.Edit;

namespace SCM.Mobile.DTO.Query
{
    public class BaseInfoApiQueryDTO
    {
        public object OwnerDTO { get; set; }
        public object Action { get; set; }
        public object VendorDTO { get; set; }
        public string ttid { get; set; }
        public string tableName { get; set; }
        public string defaultParameter { get; set; }
        public string version { get; set; }
        public object CustomerDTO { get; set; }
        public ServiceProviderEditDTO ServiceProviderDTO { get; set; }
    }
}
