/*
 * A plain property bag for one sort line of a count rule, keyed by INVCOUNT_RULE_ID and LINE_ID.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class InvCountSortEditDTO
    {
        public string INVCOUNT_RULE_ID { get; set; }
        public string INV_COUNT_FIELD { get; set; }
        public decimal? LINE_ID { get; set; }
        public string TABLE_NAME { get; set; }
        /// <summary>
        /// Non-nullable, so it reads 0 when unset.
        /// </summary>
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string INV_COUNT_SORT_MODE { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
