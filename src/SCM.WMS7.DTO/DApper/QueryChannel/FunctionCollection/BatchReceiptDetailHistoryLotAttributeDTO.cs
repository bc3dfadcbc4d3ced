namespace SCM.WMS7.DTO.DApper.QueryChannel.FunctionCollection
{
    public class BatchReceiptDetailHistoryLotAttributeDTO
    {
    }
}
