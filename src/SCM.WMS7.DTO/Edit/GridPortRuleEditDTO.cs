/*
 * Holds a grid port rule header: its id, its name and an IS_ACTIVE flag string.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class GridPortRuleEditDTO
    {
        public string GRID_PORT_RULE_ID { get; set; }
        public string GRID_PORT_RULE_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
