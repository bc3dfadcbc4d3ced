namespace SCM.WMS7.DTO.Query
{
    public class InvOtransferDetailQueryDTO
    {
        public decimal? EXPECTED_QTY { get; set; }
        public string IS_SERIAL { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string OTRANSFER_STATUS_CODE { get; set; }
        public string OTRANSFER_STATUS_SC { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
