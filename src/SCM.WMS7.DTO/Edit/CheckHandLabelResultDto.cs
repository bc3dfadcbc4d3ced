/*
 * Result of a handover label check: whether handover can proceed, carrier, package count, an error
 * message, and lists of all packages and those that cannot be handed over.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class CheckHandLabelResultDto
    {
        public List<PackageInfo> AllHandoverPackageList { get; set; }
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public List<PackageInfo> CantHandoverPackageList { get; set; }
        public string ERROR_MSG { get; set; }
        public bool IS_CAN_HANDOVER { get; set; }
        public int PACKAGE_COUNT { get; set; }
    }
}
