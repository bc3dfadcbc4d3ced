/*
 * Holds a long barcode rule's id, name and active flag as strings.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LongBarcodeRuleEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string LONG_BARCODE_RULE_ID { get; set; }
        public string LONG_BARCODE_RULE_NAME { get; set; }
    }
}
