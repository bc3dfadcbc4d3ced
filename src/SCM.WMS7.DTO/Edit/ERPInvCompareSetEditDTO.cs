/*
 * Holds, as plain strings, the ERP request URL and parameter, an ERP field mapping and the group
 * field on each side.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ERPInvCompareSetEditDTO
    {
        public string ERP_FIELD_MAPPING { get; set; }
        public string ERP_GROUP_FIELD { get; set; }
        public string ERP_REQUEST_PARAMETER { get; set; }
        public string ERP_REQUEST_URL { get; set; }
        public string WMS_GROUP_FIELD { get; set; }
    }
}
