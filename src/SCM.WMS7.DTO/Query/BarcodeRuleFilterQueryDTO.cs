/*
 * One filter condition of a barcode rule line: operator and value, with a nullable LINE_ID and a
 * SEQ_NO that reads 0 when unset.
 */
namespace SCM.WMS7.DTO.Query
{
    public class BarcodeRuleFilterQueryDTO
    {
        public string BARCODE_RULE_ID { get; set; }
        public string FILTER_VALUE { get; set; }
        public decimal? LINE_ID { get; set; }
        public string OPERATOR { get; set; }
        public decimal SEQ_NO { get; set; }
    }
}
