namespace SCM.WMS7.DTO.Api.DALBEDEX
{
    /// <summary>
    /// One ERP order line of a transport update: the ERP order id and line number that find the
    /// outbound orders, and the waybill, driver, vehicle, transport mode and carrier to write.
    /// </summary>
    public class OrderList
    {
        public string ErpId { get; set; }
        public string ExternalLineId { get; set; }
        public bool IsDel { get; set; }
        public string WaybillNo { get; set; }
        public string Driver { get; set; }
        public string Equipment { get; set; }
        public string TransportModelId { get; set; }
        public string CarrierId { get; set; }
        public string CarrierName { get; set; }
    }
}
