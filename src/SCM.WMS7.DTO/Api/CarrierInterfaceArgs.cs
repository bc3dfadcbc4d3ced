/*
 * Bundles the settings for one carrier interface call: credentials, endpoint, print options, pay
 * type and a structured request.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class CarrierInterfaceArgs
    {
        public string AppKey { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPwd { get; set; }
        public string InterfaceUrl { get; set; }
        public string IsAutoPrint { get; set; }
        public string MonthCode { get; set; }
        /// <summary>
        /// ObjectDic has no initializer, so it stays null until a caller assigns it, unlike the
        /// same property in CarrierInterfaceCommonArgs.
        /// </summary>
        public Dictionary<string, string> ObjectDic { get; set; }
        public int PayType { get; set; }
        public string PrintReportID { get; set; }
        public CarrierInterfaceRequest RequestData { get; set; }
        public string SendSite { get; set; }
        public string TemplateSize { get; set; }
    }
}
