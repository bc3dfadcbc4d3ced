/*
 * Holds one field of a count rule with its FST and REC count scan and tracking flags, and its
 * SEQ_NO order within the warehouse.
 */
namespace SCM.WMS7.DTO.Query
{
    public class InvCountRuleDetailQueryDTO
    {
        public string FIELD_ID { get; set; }
        public string INVCOUNT_RULE_ID { get; set; }
        public string IS_FST_COUNT_SCAN { get; set; }
        public string IS_FST_COUNT_TRACKING { get; set; }
        public string IS_REC_COUNT_SCAN { get; set; }
        public string IS_REC_COUNT_TRACKING { get; set; }
        /// <summary>
        /// SEQ_NO is a non-nullable decimal, so it is 0 on a new instance.
        /// </summary>
        public decimal SEQ_NO { get; set; }
        public string WH_ID { get; set; }
    }
}
