namespace SCM.WMS7.DTO.Query
{
    public class DataDefaultRuleDetailQueryDTO
    {
        public string DATA_DEFAULT_RULE_ID { get; set; }
        public decimal LINE_ID { get; set; }
    }
}
