/*
 * Holds one line of a grid port rule: a GRID_PORT_TYPE, plus customer and shipping order
 * constraint ids with their value strings, numbered by a nullable LINE_ID.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class GridPortRuleDetailEditDTO
    {
        public string CUSTOMER_CONSTRAINT_ID { get; set; }
        public string CustomerContraintValue { get; set; }
        public string GRID_PORT_RULE_ID { get; set; }
        public string GRID_PORT_TYPE { get; set; }
        public decimal? LINE_ID { get; set; }
        public string OrderContraintValue { get; set; }
        public string SHIPPING_ORDER_CONSTRAINT_ID { get; set; }
    }
}
