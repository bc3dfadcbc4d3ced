namespace SCM.WMS7.DTO.Operation.Wave.Enum
{
    /// <summary>A row of oms_trans_data as it is sent on (SyncTransDataProcessor maps the rows onto it), with its warehouse.</summary>
    public class OmsTransDataDTO
    {
        public decimal HOLD_QTY { get; set; }
        public string LOT { get; set; }
        public string ORDER_ID { get; set; }
        public string READ_FLAG { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SOURCE_TRANS_TYPE { get; set; }
        public string TRANS_ID { get; set; }
        public decimal TRANS_QTY { get; set; }
        public string TRANS_TYPE { get; set; }
        public string WhGid { get; set; }
        public string WhId { get; set; }
    }
}
