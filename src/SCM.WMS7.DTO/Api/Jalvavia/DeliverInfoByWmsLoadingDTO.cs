/*
 * One entry of the deliver_info list on UpdateShipmentByWmsLoadingDTOWms. It holds a LOCATION_ID
 * plus the string slots SP_STOP_UDF6 through SP_STOP_UDF15; only slots 6 to 15 exist on this type.
 */
namespace SCM.WMS7.DTO.Api.Jalvavia
{
    public class DeliverInfoByWmsLoadingDTO
    {
        public string LOCATION_ID { get; set; }
        public string SP_STOP_UDF10 { get; set; }
        public string SP_STOP_UDF11 { get; set; }
        public string SP_STOP_UDF12 { get; set; }
        public string SP_STOP_UDF13 { get; set; }
        public string SP_STOP_UDF14 { get; set; }
        public string SP_STOP_UDF15 { get; set; }
        public string SP_STOP_UDF6 { get; set; }
        public string SP_STOP_UDF7 { get; set; }
        public string SP_STOP_UDF8 { get; set; }
        public string SP_STOP_UDF9 { get; set; }
    }
}
