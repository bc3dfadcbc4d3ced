/*
 * Holds one merge rule filter condition as strings: a table and a field, an operator and a value,
 * plus MERGE_GROUP and MERGE_LOGIC text. Its LINE_ID is non-nullable and reads 0 when unset.
 */
namespace SCM.WMS7.DTO.Query
{
    public class MergeRuleFilterQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string MERGE_FILTER_FIELD { get; set; }
        public string MERGE_FILTER_TABLE { get; set; }
        public string MERGE_FILTER_VALUE { get; set; }
        public string MERGE_GROUP { get; set; }
        public string MERGE_LOGIC { get; set; }
        public string MERGE_RULE_ID { get; set; }
        public string OPERATOR { get; set; }
        public string WH_ID { get; set; }
    }
}
