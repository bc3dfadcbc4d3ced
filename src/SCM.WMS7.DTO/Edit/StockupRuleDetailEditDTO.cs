/*
 * Holds one field line of a stockup rule, with no logic. It carries the field names, four
 * IS_STOCKUP_ flags, a MUST_BE_MATCHED flag and a priority.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class StockupRuleDetailEditDTO
    {
        public string FIELD_ID { get; set; }
        public string IS_STOCKUP_LOTATTR { get; set; }
        public string IS_STOCKUP_SCAN { get; set; }
        public string IS_STOCKUP_SHOW { get; set; }
        public string IS_STOCKUP_TRACKING { get; set; }
        public string MUST_BE_MATCHED { get; set; }
        /// <summary>
        /// STOCKUPFIELD, STOCKUP_FIELD and STOCKUP_RULE_FIELD are three separate strings; setting
        /// one leaves the others unchanged.
        /// </summary>
        public string STOCKUPFIELD { get; set; }
        public string STOCKUP_FIELD { get; set; }
        /// <summary>
        /// STOCKUP_PRIORITY is non-nullable, so an unset priority reads 0.
        /// </summary>
        public decimal STOCKUP_PRIORITY { get; set; }
        public string STOCKUP_RULE_FIELD { get; set; }
        public string STOCKUP_RULE_ID { get; set; }
    }
}
