namespace SCM.WMS7.DTO.Query
{
    public class ReceiptDetailCancelHistoryQueryDTO
    {
        public string IS_EDI_SYNC_FLG { get; set; }
        public string IS_HISTORY_SYNC_FLG { get; set; }
    }
}
