// Stand-in for another system of the suite (SCM.Configration.DTO.Edit), which can't be had: declared from its uses in src/.
using System.Collections.Generic;

namespace SCM.Configration.DTO.Edit
{
    public class PackageConvertEditDTO
    {
        public string PackID { get; set; }
        public string PackName { get; set; }
        public string DomainName { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_USED_WMS { get; set; }
        public string IS_USED_TMS { get; set; }
        public string IS_SYNC_W { get; set; }
        public List<PackageDetailEditDTO> PackageDetailList { get; set; }
    }
}
