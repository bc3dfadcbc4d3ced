namespace SCM.WMS7.DTO.Query
{
    public class BatchEditRuleQueryDTO
    {
        public string MODEL_ID { get; set; }
        public string RULE_ID { get; set; }
    }
}
