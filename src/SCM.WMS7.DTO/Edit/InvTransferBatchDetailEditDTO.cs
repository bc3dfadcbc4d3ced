/*
 * One batch line: TRANSFER_ID, OWNER_ID, a nullable TRANSFER_QTY and a LINE_ID kept as a string.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class InvTransferBatchDetailEditDTO
    {
        public string LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string TRANSFER_ID { get; set; }
        public decimal? TRANSFER_QTY { get; set; }
    }
}
