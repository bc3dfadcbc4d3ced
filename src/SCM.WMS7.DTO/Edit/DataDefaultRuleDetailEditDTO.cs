/*
 * Holds one detail line of a data default rule: the constraint it applies under, the order type
 * and an activity flag.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class DataDefaultRuleDetailEditDTO
    {
        public string DATA_DEFAULT_RULE_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string CONSTRAINT_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string ORDER_TYPE_SC { get; set; }
    }
}
