/*
 * Holds one analysis step of a long barcode rule. It names a FIELD and carries START_INDEX,
 * LAST_INDEX, a date format and decimal digits; all numbers are nullable except LINE_ID.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LongBarcodeRuleAnalysisEditDTO
    {
        public string DATETIME_FORMAT { get; set; }
        public decimal? DECIMAL_DIGITS { get; set; }
        public string FIELD { get; set; }
        public decimal? LAST_INDEX { get; set; }
        public string LONG_BARCODE_RULE_ID { get; set; }
        public decimal? RULE_LINE_ID { get; set; }
        public decimal? START_INDEX { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
    }
}
