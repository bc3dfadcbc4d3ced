/*
 * Holds one line of a grid port rule. It carries port type and status, customer and shipping-order
 * constraint ids, and the assignment dimension, formula, start port and result.
 */
namespace SCM.WMS7.DTO.Query
{
    public class GridPortRuleDetailQueryDTO
    {
        public int? ASSIGN_AFTER_STATUS { get; set; }
        public string ASSIGN_DIMENSION { get; set; }
        public string ASSIGN_FORMULA { get; set; }
        public string ASSIGN_PORT_RESULT { get; set; }
        public string ASSIGN_START_GRID_PORT_ID { get; set; }
        public string CUSTOMER_CONSTRAINT_ID { get; set; }
        /// <summary>
        /// EXECUTE_SEQ_NO and LINE_ID are non-nullable decimals, so they are 0 on a new instance.
        /// </summary>
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string GRID_PORT_RULE_ID { get; set; }
        public int? GRID_PORT_STATUS { get; set; }
        public string GRID_PORT_TYPE { get; set; }
        public decimal LINE_ID { get; set; }
        public string SHIPPING_ORDER_CONSTRAINT_ID { get; set; }
    }
}
