namespace SCM.WMS7.DTO.Edit
{
    public class DataDefaultRuleDetailEditDTO
    {
        public string DATA_DEFAULT_RULE_ID { get; set; }
        public decimal LINE_ID { get; set; }
    }
}
