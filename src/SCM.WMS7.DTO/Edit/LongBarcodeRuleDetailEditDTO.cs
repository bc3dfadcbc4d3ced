namespace SCM.WMS7.DTO.Edit
{
    public class LongBarcodeRuleDetailEditDTO
    {
        public string ANALYSIS_TYPE { get; set; }
        public string CONTROL_FLAG { get; set; }
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_MATCH_LOT { get; set; }
        public string IS_MATCH_OWNER { get; set; }
        public string IS_MATCH_SKU { get; set; }
        public string IS_MATCH_VENDOR { get; set; }
        public string LONG_BARCODE_RULE_ID { get; set; }
    }
}
