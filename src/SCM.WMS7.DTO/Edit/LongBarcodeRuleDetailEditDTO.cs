/*
 * Holds one detail line of a long barcode rule: its barcode and analysis types, match switches for
 * lot, owner, SKU and vendor as strings, and its length, separator, fixed character and regex
 * settings.
 */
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
        public string BARCODE_TYPE { get; set; }
        /// <summary>
        /// EXECUTE_SEQ_NO and LINE_ID read 0 when unset, while FIXED_LENGTH, MIN_LENGTH and
        /// MAX_LENGTH are nullable. Nothing here checks MIN_LENGTH against MAX_LENGTH.
        /// </summary>
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string FIXED_CHARACTER { get; set; }
        public decimal? FIXED_LENGTH { get; set; }
        public decimal? MIN_LENGTH { get; set; }
        public decimal? MAX_LENGTH { get; set; }
        public string MATCH_REGEX { get; set; }
        public string SEPARATORS { get; set; }
        public decimal LINE_ID { get; set; }
    }
}
