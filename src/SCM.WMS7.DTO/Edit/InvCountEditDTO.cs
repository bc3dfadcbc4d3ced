using System;
namespace SCM.WMS7.DTO.Edit
{
    public class InvCountEditDTO
    {
        public DateTime? DYNAMIC_END_DATE { get; set; }
        public DateTime? DYNAMIC_START_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public DateTime? INVCOUNT_DATE { get; set; }
        public string INVCOUNT_ID { get; set; }
        public string INVCOUNT_MODE_SC { get; set; }
        public DateTime? INVCOUNT_REQUEST_DATE { get; set; }
        public string INVCOUNT_RULE_ID { get; set; }
        public int INVCOUNT_STATUS_SC { get; set; }
        public string INVCOUNT_TYPE_SC { get; set; }
        public string INV_COUNT_UDF1 { get; set; }
        public string INV_COUNT_UDF2 { get; set; }
        public string INV_COUNT_UDF3 { get; set; }
        public string INV_COUNT_UDF4 { get; set; }
        public string INV_RANDOM_COUNT_RULE_ID { get; set; }
        public string IS_BILLING { get; set; }
        public decimal IS_BLIND_COUNT { get; set; }
        public string IS_FREE_LOC { get; set; }
        public string IS_GEN_INBOUND { get; set; }
        public string IS_GEN_OUTBOUND { get; set; }
        public string IS_OTHER_SKU { get; set; }
        public string IS_REC_COUNT { get; set; }
        public string OWNER_ID { get; set; }
        public string SERVICE_TYPE { get; set; }
        public int TASK_COUNT { get; set; }
        public decimal? UN_COMPLETE_COUNT { get; set; }
    }
}
