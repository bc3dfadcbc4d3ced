namespace SCM.WMS7.DTO.Edit
{
    public class AllocateRuleDetailEditDTO
    {
        public string ALLOCATE_RULE_ID { get; set; }
        public string ALLOCATE_SKU_COUNT_OPERATOR { get; set; }
        public string IS_WHOLE_PACKAGE { get; set; }
        public decimal LINE_ID { get; set; }
        public string OrderFilter { get; set; }
        public string SURPLUS_ALLOCATE_SETTING { get; set; }
        public string SkuFilter { get; set; }
        public decimal? WHOLE_LPN_ALLOCATE_RATIO { get; set; }
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string IS_ALLOCATE_CASE_LOC { get; set; }
        public string IS_ALLOCATE_PC_LOC { get; set; }
        public string IS_ALLOCATE_PIECE_LOC { get; set; }
        public string IS_ALLOCATE_STRATEGY_FIRST { get; set; }
        public string IS_IGNORE_LOT { get; set; }
    }
}
