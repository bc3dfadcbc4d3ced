namespace SCM.WMS7.DTO.Api
{
    public class BelremexVoicePickCallBackDTO
    {
        public string BoxCode { get; set; }
        public string Code { get; set; }
        public string GroupCode { get; set; }
        public string ID { get; set; }
        public string Line { get; set; }
        public string LocCode { get; set; }
        public string OptCode { get; set; }
        public string ProCode { get; set; }
        public decimal? QtyReal { get; set; }
        public string RecordType { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string ShippingContainer { get; set; }
        public string ShippingPickDetails { get; set; }
        public string Status { get; set; }
        public string Unit { get; set; }
        public decimal? line { get; set; }
    }
}
