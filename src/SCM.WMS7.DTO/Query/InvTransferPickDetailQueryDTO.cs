namespace SCM.WMS7.DTO.Query
{
    public class InvTransferPickDetailQueryDTO
    {
        public string GUID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string TO_KEY_LOT { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LOT { get; set; }
        public decimal? TRANSFER_QTY { get; set; }
        public string TRANSFER_STATUS_CODE { get; set; }
        public string TRANSFER_STATUS_SC { get; set; }
    }
}
