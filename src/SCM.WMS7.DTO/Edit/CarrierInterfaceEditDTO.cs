/*
 * A carrier interface as edited: request and print request templates, settings and URL, whether
 * printing is supported or automatic, two print report ids, a platform interface id and
 * user-defined fields.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class CarrierInterfaceEditDTO
    {
        public string CARRIER_INTERFACE_ID { get; set; }
        public string CARRIER_INTERFACE_NAME { get; set; }
        /// <summary>
        /// Every field is a string, so request bodies and settings are held unparsed.
        /// </summary>
        public string CARRIER_INTERFACE_PRINT_REQ { get; set; }
        public string CARRIER_INTERFACE_REQUEST { get; set; }
        public string CARRIER_INTERFACE_SETTING { get; set; }
        public string CARRIER_INTERFACE_URL { get; set; }
        public string CIS_UDF1 { get; set; }
        public string CIS_UDF10 { get; set; }
        public string CIS_UDF2 { get; set; }
        public string IS_AUTO_PRINT { get; set; }
        public string IS_SUPPORT_PRINT { get; set; }
        public string PLATFORM_INTERFACE_ID { get; set; }
        public string PRINT_REPORT_ID { get; set; }
        public string PRINT_REPORT_ID2 { get; set; }
    }
}
