namespace SCM.WMS7.DTO.Edit
{
    public class InvCountDiffRuleEditDTO
    {
        public string INVCOUNT_DIFF_RULE_ID { get; set; }
        public string OVERAGE_LOT_MATCH_DIMENSION { get; set; }
    }
}
