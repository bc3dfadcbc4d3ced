namespace SCM.WMS7.DTO.QueryInfo
{
    /// <summary>One order's reply in a waybill response: the order number, the reply code and message and the e-commerce code.</summary>
    public class LogisticsPreResponse
    {
        public string code { get; set; }
        public string ebcCode { get; set; }
        public string msg { get; set; }
        public string orderNo { get; set; }
    }
}
