/*
 * Names a grid port rule and whether it is active.
 */
namespace SCM.WMS7.DTO.Query
{
    public class GridPortRuleQueryDTO
    {
        public string GRID_PORT_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
