/*
 * Same fields as the order filter, used for SKU-side conditions of an allocation rule, with a GUID
 * field on each row. LINE_ID and SEQ_NO are non-nullable and read 0 when unset.
 */
namespace SCM.WMS7.DTO.Query
{
    public class AllocateRuleSkuFilterQueryDTO
    {
        public string ALLOCATE_RULE_ID { get; set; }
        public string FILTER_FIELD { get; set; }
        public string FILTER_TABLE { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GROUP { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOGIC { get; set; }
        public string OPERATOR { get; set; }
        public decimal SEQ_NO { get; set; }
        public string WH_ID { get; set; }
    }
}
