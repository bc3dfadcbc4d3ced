namespace SCM.WMS7.MySql.Model.Models
{
    public class inv_transfer_batch
    {
        public decimal? TOTAL_TRANSFER_BATCH_CONFIRM_QTY { get; set; }
        public decimal? TOTAL_TRANSFER_BATCH_ALLOCATED_QTY { get; set; }
        public decimal? TOTAL_TRANSFER_BATCH_QTY { get; set; }
        public string OMS_TRANSFER_ID { get; set; }
        public DateTime? TRANSFER_BATCH_DATE { get; set; }
        public string TRANSFER_BATCH_MODE_SC { get; set; }
        public string TRANSFER_BATCH_TYPE_SC { get; set; }
        public string TRANSFER_BATCH_REASON_SC { get; set; }
        public string ORDER_FROM_SC { get; set; }
        public int TRANSFER_BATCH_STATUS_SC { get; set; }
        public string TRANSFER_BATCH_ID { get; set; }
        public string FROM_ERP_LOC { get; set; }
        public string TO_ERP_LOC { get; set; }
        public string INV_TRANSFER_BATCH_OPERATION_FLOW { get; set; }
    }
}
