namespace SCM.WMS7.DTO.Query
{
    public class ShippingDetailCancelHistoryQueryDTO
    {
        public string EDI_HISTORY_SYNC_FLG { get; set; }
        public string EDI_SYNC_FLG { get; set; }
    }
}
