/*
 * Holds one field line of a batch-edit rule: the field it sets, how the value is chosen
 * (SET_VALUE_WAY), reference and text defaults, and a split character.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class BatchEditRuleDetailEditDTO
    {
        public string RULE_ID { get; set; }
        public decimal RULE_LINE_ID { get; set; }
        public string FIELD_ID { get; set; }
        public string FIELD_NAME { get; set; }
        public string REFERENCE_CODE { get; set; }
        public string REFERENCE_DEFAULT { get; set; }
        public string SET_VALUE_WAY { get; set; }
        public string SPLIT_CHAR { get; set; }
        public string TEXT_DEFAULT { get; set; }
    }
}
