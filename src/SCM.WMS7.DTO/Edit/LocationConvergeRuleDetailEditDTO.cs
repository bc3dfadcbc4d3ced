/*
 * Holds one rule detail line under LOC_CONVERGE_RULE_ID, naming an order constraint, a customer
 * constraint and an assign dimension; its LINE_ID is nullable.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LocationConvergeRuleDetailEditDTO
    {
        public string ASSIGN_DIMENSION { get; set; }
        public string CUSTOMER_CONSTRAINT_ID { get; set; }
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOC_CONVERGE_RULE_ID { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
    }
}
