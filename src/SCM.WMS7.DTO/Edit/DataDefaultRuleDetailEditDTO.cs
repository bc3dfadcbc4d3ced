namespace SCM.WMS7.DTO.Edit
{
    public class DataDefaultRuleDetailEditDTO
    {
        public string DATA_DEFAULT_RULE_ID { get; set; }
        public string LINE_ID { get; set; }
    }
}
