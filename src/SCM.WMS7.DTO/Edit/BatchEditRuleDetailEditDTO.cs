namespace SCM.WMS7.DTO.Edit
{
    public class BatchEditRuleDetailEditDTO
    {
        public string RULE_ID { get; set; }
        public decimal RULE_LINE_ID { get; set; }
    }
}
