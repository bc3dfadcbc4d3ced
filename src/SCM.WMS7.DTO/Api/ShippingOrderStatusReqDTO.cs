namespace SCM.WMS7.DTO.Api
{
    /// <summary>
    /// An order's status as reported to the order system (OMS).
    /// </summary>
    public class ShippingOrderStatusReqDTO
    {
        public string OWNER { get; set; }

        public string WHNO { get; set; }

        public string ORDERNO { get; set; }

        public string STATUS { get; set; }
    }
}
