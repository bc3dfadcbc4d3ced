/*
 * Holds a merge rule header per warehouse: its id, an IS_DEFAULT flag kept as a string, and the
 * filter SQL as raw text.
 */
namespace SCM.WMS7.DTO.Query
{
    public class MergeRuleQueryDTO
    {
        public string IS_DEFAULT { get; set; }
        public string MERGE_FILTER_SQL { get; set; }
        public string MERGE_RULE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
