using SCM.WMS7.DTO.Edit;
namespace SCM.WMS7.DTO.Api
{
    public class CarrierInterfaceResponse
    {
        public string CarrierInterfaceId { get; set; }
        public string CustomArea { get; set; }
        public string CustomizePrintInfo { get; set; }
        public PrintInfo Print { get; set; }
        public string PrintInfo { get; set; }
        public string PrintTemplateInfo { get; set; }
        public MultiPlatformEditDTO TheMultiPlatform { get; set; }
        public UDFSettingDTO UdfSetingDto { get; set; }
        public string WayBill { get; set; }
        public string WayBillResult { get; set; }
    }
}
