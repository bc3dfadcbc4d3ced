/*
 * Links a zone to an area in a warehouse; LINE_ID is non-nullable and reads 0 when unset.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class AreaDetailEditDTO
    {
        public string AREA_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string ZONE_ID { get; set; }
        public string WH_ID { get; set; }
        public string ZONE_NAME { get; set; }
    }
}
