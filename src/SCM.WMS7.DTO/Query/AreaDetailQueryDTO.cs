/*
 * One zone line of an area: area, warehouse and zone ids plus zone name, with LINE_ID reading 0
 * when unset.
 */
namespace SCM.WMS7.DTO.Query
{
    public class AreaDetailQueryDTO
    {
        public string AREA_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string WH_ID { get; set; }
        public string ZONE_ID { get; set; }
        public string ZONE_NAME { get; set; }
    }
}
