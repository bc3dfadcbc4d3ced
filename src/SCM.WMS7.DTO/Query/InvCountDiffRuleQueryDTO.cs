/*
 * Describes a count-difference rule per warehouse. It holds active and default flags, string flags
 * for earliest, latest and exact-match overage handling and earliest or latest shortage handling,
 * and the overage lot match dimension.
 */
namespace SCM.WMS7.DTO.Query
{
    public class InvCountDiffRuleQueryDTO
    {
        public string INVCOUNT_DIFF_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_DEFAULT { get; set; }
        public string IS_OVERAGE_EARLIEST { get; set; }
        public string IS_OVERAGE_EXACT_MATCH { get; set; }
        public string IS_OVERAGE_LATELY { get; set; }
        public string IS_SHORTAGE_EARLIEST { get; set; }
        public string IS_SHORTAGE_LATELY { get; set; }
        public string OVERAGE_LOT_MATCH_DIMENSION { get; set; }
        public string WH_ID { get; set; }
    }
}
