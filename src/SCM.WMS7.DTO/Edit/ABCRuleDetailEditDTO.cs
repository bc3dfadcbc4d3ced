/*
 * One line of an ABC rule, pairing an ABC level with a nullable accumulative total percent under a
 * rule id and a line id.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ABCRuleDetailEditDTO
    {
        public decimal? ABC_ACCUMULATIVE_TOTAL_PERCENT { get; set; }
        public string ABC_LEVEL { get; set; }
        public string ABC_RULE_ID { get; set; }
        public decimal? LINE_ID { get; set; }
    }
}
