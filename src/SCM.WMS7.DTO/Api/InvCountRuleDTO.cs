namespace SCM.WMS7.DTO.Api
{
    public class InvCountRuleDTO
    {
        public string INVCOUNT_RULE_ID { get; set; }
        public string IS_UPDATE_INVENTORY { get; set; }
        public string IS_WITHOUT_OVERAGE { get; set; }
        public string IS_WITHOUT_OVERAGE_NO_INV { get; set; }
        public List<global::SCM.WMS7.DTO.Query.InvCountRuleDetailQueryDTO> InvCountRuleDetailQueryList { get; set; }
        public string ROW_VERSION { get; set; }
        public decimal? TASK_DIMENSION_CAPACITY { get; set; }
        public string TASK_GENERATION_DIMENSION { get; set; }
        public string WH_ID { get; set; }
    }
}
