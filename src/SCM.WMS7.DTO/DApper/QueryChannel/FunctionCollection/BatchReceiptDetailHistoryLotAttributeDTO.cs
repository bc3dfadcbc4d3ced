namespace SCM.WMS7.DTO.DApper.QueryChannel.FunctionCollection
{
    public class BatchReceiptDetailHistoryLotAttributeDTO
    {
        public string LotAttribute { get; set; }
        public string ReceiptDetailHistoryList { get; set; }
    }
}
