/*
 * Links a GRID_PORT_ID and CUSTOMER_ID to a GRID_PORT_RULE_ID line. Both LINE_ID and
 * DETAIL_LINE_ID are nullable.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class GridPortRuleSettingDetailEditDTO
    {
        public string CUSTOMER_ID { get; set; }
        public decimal? DETAIL_LINE_ID { get; set; }
        public string GRID_PORT_ID { get; set; }
        public string GRID_PORT_RULE_ID { get; set; }
        public string GUID { get; set; }
        public decimal? LINE_ID { get; set; }
    }
}
