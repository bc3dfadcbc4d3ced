/*
 * Carries one random count rule: its id, name, type, digit type, a nullable ratio and an IS_ACTIVE
 * flag kept as a string.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class InvRandomCountRuleEditDTO
    {
        public string INV_RANDOM_COUNT_DIGIT_TYPE { get; set; }
        public decimal? INV_RANDOM_COUNT_RATIO { get; set; }
        public string INV_RANDOM_COUNT_RULE_ID { get; set; }
        public string INV_RANDOM_COUNT_RULE_NAME { get; set; }
        public string INV_RANDOM_COUNT_TYPE { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
