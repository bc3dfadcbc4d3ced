using SCM.WMS7.DTO.Enum;
namespace SCM.WMS7.DTO.Api
{
    public class CompleteInfo
    {
        public string BOM_ID { get; set; }
        public decimal COMPLETE_QTY { get; set; }
        public CompleteSetReceivingType COMPLETE_TYPE { get; set; }
        public string LPN_ID { get; set; }
    }
}
