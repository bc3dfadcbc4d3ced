/*
 * Holds one filter condition of a batch-edit rule as field, operator, value and logic, all as
 * strings, even the line ID.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class BatchEditRuleFilterEditDTO
    {
        public string RULE_ID { get; set; }
        public string FILTER_FIELD { get; set; }
        public string FILTER_LINE_ID { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GUID { get; set; }
        public string LOGIC { get; set; }
        public string OPERATOR { get; set; }
    }
}
