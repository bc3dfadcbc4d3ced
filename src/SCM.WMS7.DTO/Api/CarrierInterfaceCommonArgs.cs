/*
 * Holds carrier interface settings and payload for one call, with the request and print data kept
 * as strings rather than typed objects.
 */
namespace SCM.WMS7.DTO.Api
{
    public class CarrierInterfaceCommonArgs
    {
        public string AppKey { get; set; }
        public string AppSecret { get; set; }
        public string AppToken { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPwd { get; set; }
        public string CustomerType { get; set; }
        public string EBusinessID { get; set; }
        public string InterfaceUrl { get; set; }
        public string IsAutoPrint { get; set; }
        public string IsCustomerZoneCombineInfoShow { get; set; }
        public string MonthCode { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so callers can add entries without a null check. The
        /// public setter still lets a caller or deserializer replace it.
        /// </summary>
        public Dictionary<string, string> ObjectDic { get; set; } = new Dictionary<string, string>();
        public int PayType { get; set; }
        public string PrintData { get; set; }
        public string PrintReportID { get; set; }
        public string PrintReportID2 { get; set; }
        /// <summary>
        /// RequestData is a raw string here, whereas CarrierInterfaceArgs carries it as a
        /// CarrierInterfaceRequest object, so copying between the two needs a conversion.
        /// </summary>
        public string RequestData { get; set; }
        public string SendSite { get; set; }
        public string TemplateSize { get; set; }
        public string TemplateURL { get; set; }
    }
}
