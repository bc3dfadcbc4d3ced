/*
 * Holds a label generation rule's settings: prefix, suffix, date format, leading zeros and total
 * length. Its IS_ flags are strings rather than bools, so the values they accept are set by the
 * code that reads them.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LabelGenerateRuleEditDTO
    {
        public string LABEL_RULE_ID { get; set; }
        public string LABEL_RULE_TYPE { get; set; }
        public string ALPHA_SUFFIX { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DATE_FORMAT { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_DATE_BASED { get; set; }
        public string IS_INCREASE_LENGTH { get; set; }
        public string IS_RESET_MONTH { get; set; }
        public string IS_RESET_YEAR { get; set; }
        public string LABEL_ALPHA_PREFIX { get; set; }
        public string LABEL_RULE_NAME { get; set; }
        public string LEADING_ZEROS { get; set; }
        public int? PRINT_NO { get; set; }
        public string PRINT_REPORT_ID { get; set; }
        /// <summary>
        /// TOTAL_LENGTH is a non-nullable decimal, so an unset rule reads a length of 0; PRINT_NO
        /// above is a nullable int instead.
        /// </summary>
        public decimal TOTAL_LENGTH { get; set; }
    }
}
