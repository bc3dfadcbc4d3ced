/*
 * Links a grid port rule to one grid port and customer, keyed by line number and GUID.
 */
namespace SCM.WMS7.DTO.Query
{
    public class GridPortRuleSettingDetailQueryDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string GRID_PORT_ID { get; set; }
        public string GRID_PORT_RULE_ID { get; set; }
        public string GUID { get; set; }
        public decimal? LINE_ID { get; set; }
    }
}
