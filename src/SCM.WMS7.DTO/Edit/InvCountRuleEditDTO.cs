namespace SCM.WMS7.DTO.Edit
{
    public class InvCountRuleEditDTO
    {
        public string INVCOUNT_RULE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
