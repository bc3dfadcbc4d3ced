namespace SCM.WMS7.DTO.Query
{
    public class InvOtransferOpickDetailQueryDTO
    {
        public decimal? OTRANSFER_QTY { get; set; }
        public string OTRANSFER_STATUS_CODE { get; set; }
        public string OTRANSFER_STATUS_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string TO_OWNER_ID { get; set; }
        public string TO_SKU_ID { get; set; }
    }
}
