/*
 * Holds a transfer batch id with its batch, allocated and confirmed quantities, each nullable and
 * null until set.
 */
namespace SCM.WMS7.DTO.Query
{
    public class InvTransferBatchQueryDTO
    {
        public string TRANSFER_BATCH_ID { get; set; }
        public decimal? ZONE_TRANSFER_BATCH_ALLOCATED_QTY { get; set; }
        public decimal? ZONE_TRANSFER_BATCH_CONFIRM_QTY { get; set; }
        public decimal? ZONE_TRANSFER_BATCH_QTY { get; set; }
    }
}
