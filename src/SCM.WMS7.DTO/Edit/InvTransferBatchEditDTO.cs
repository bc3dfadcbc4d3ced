/*
 * A transfer batch header with ids, FROM_ERP_LOC and TO_ERP_LOC values and three nullable quantity
 * totals, without a list of its lines.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class InvTransferBatchEditDTO
    {
        public string EXTERNAL_TRANSFER_ID { get; set; }
        public string EXTERNAL_TRANSFER_ID2 { get; set; }
        public string FROM_ERP_LOC { get; set; }
        public string OMS_TRANSFER_ID { get; set; }
        public decimal? TOTAL_TRANSFER_BATCH_ALLOCATED_QTY { get; set; }
        public decimal? TOTAL_TRANSFER_BATCH_CONFIRM_QTY { get; set; }
        public decimal? TOTAL_TRANSFER_BATCH_QTY { get; set; }
        public string TO_ERP_LOC { get; set; }
        public string TRANSFER_BATCH_ID { get; set; }
        /// <summary>
        /// A non-nullable int, so a new object reads 0.
        /// </summary>
        public int TRANSFER_BATCH_STATUS_SC { get; set; }
    }
}
