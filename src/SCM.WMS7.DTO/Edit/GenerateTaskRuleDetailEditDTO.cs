/*
 * Holds one line of a generate task rule: a TASK_DIMENSION and, for customer, location, order,
 * outbound and SKU, a constraint id string beside a value string.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class GenerateTaskRuleDetailEditDTO
    {
        public string CUSTOMER_CONSTRAINT_ID { get; set; }
        public string CustomerContraintValue { get; set; }
        public string GENERATE_TASK_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// LINE_ID is nullable, so a line can carry no number yet.
        /// </summary>
        public decimal? LINE_ID { get; set; }
        public string LOCATION_CONSTRAINT_ID { get; set; }
        public string LocationContraintValue { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public string OUTBOUND_CONSTRAINT_ID { get; set; }
        public string OrderContraintValue { get; set; }
        public string OuntBoundContraintValue { get; set; }
        public string SKU_CONSTRAINT_ID { get; set; }
        public string SkuContraintValue { get; set; }
        public string TASK_DIMENSION { get; set; }
    }
}
