/*
 * Collects what a carrier interface call returns: the waybill, print data, template and customised
 * area content, and the settings used.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using SCM.WMS7.DTO.Edit;
namespace SCM.WMS7.DTO.Api
{
    public class CarrierInterfaceResponse
    {
        public string CarrierInterfaceId { get; set; }
        public string CustomArea { get; set; }
        public CustomizeAreaPrintInfo CustomizePrintInfo { get; set; }
        public PrintInfo Print { get; set; }
        /// <summary>
        /// Print is a PrintInfo object, while this PrintInfo property is a plain string; the two
        /// are set independently.
        /// </summary>
        public string PrintInfo { get; set; }
        public string PrintTemplateInfo { get; set; }
        public MultiPlatformEditDTO TheMultiPlatform { get; set; }
        public UDFSettingDTO UdfSetingDto { get; set; }
        public string WayBill { get; set; }
        /// <summary>
        /// WayBillResult wraps a string in Result&lt;string&gt; alongside the plain WayBill string,
        /// and nothing here keeps the two in step.
        /// </summary>
        public Result<string> WayBillResult { get; set; }
    }
}
