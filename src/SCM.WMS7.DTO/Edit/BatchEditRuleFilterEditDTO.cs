namespace SCM.WMS7.DTO.Edit
{
    public class BatchEditRuleFilterEditDTO
    {
        public string RULE_ID { get; set; }
    }
}
