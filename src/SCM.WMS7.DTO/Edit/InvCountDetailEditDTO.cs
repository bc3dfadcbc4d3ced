using System;
namespace SCM.WMS7.DTO.Edit
{
    public class InvCountDetailEditDTO
    {
        public decimal? ADJ_CASE_QTY { get; set; }
        public decimal? CASE_LEVEL_QTY { get; set; }
        public string COUNTED_BY { get; set; }
        public DateTime? COUNTED_DATE { get; set; }
        public decimal? COUNT_CASE_QTY { get; set; }
        public decimal? COUNT_QTY { get; set; }
        public decimal DIFF_QTY { get; set; }
        public string IC_DUDF1 { get; set; }
        public string IC_DUDF2 { get; set; }
        public string IC_DUDF7 { get; set; }
        public string IC_DUDF8 { get; set; }
        public string IC_REMARK { get; set; }
        public string INVCOUNT_ID { get; set; }
        public string INVCOUNT_TASK_ID { get; set; }
        public decimal INV_QTY { get; set; }
        public decimal LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
