/*
 * Associates a RULE_ID with a REGULAR_EXPRESSION string and the FROM_TABLE and FIELD_NAME it
 * names, under a GUID, LINE_ID and SEQ_NO.
 */
namespace SCM.WMS7.DTO.Query
{
    public class RegularExpressionQueryDTO
    {
        public string FIELD_NAME { get; set; }
        public string FROM_TABLE { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// LINE_ID is nullable while SEQ_NO is not, so SEQ_NO reads 0 when unset.
        /// </summary>
        public decimal? LINE_ID { get; set; }
        public string REGULAR_EXPRESSION { get; set; }
        public string RULE_ID { get; set; }
        public decimal SEQ_NO { get; set; }
    }
}
