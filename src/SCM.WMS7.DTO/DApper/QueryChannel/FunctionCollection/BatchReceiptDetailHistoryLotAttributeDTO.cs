using SCM.WMS7.DTO.Query;
namespace SCM.WMS7.DTO.DApper.QueryChannel.FunctionCollection
{
    public class BatchReceiptDetailHistoryLotAttributeDTO
    {
        public LotAttributeDTO LotAttribute { get; set; }
        public string ReceiptDetailHistoryList { get; set; }
    }
}
