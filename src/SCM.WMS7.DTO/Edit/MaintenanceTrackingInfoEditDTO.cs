namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A maintenance tracking info row (v_maintenance_tracking_info_list), as edited.</summary>
    public class MaintenanceTrackingInfoEditDTO
    {
        public string RECEIPT_ID { get; set; }
        public decimal? RETURN_QTY { get; set; }
        public string SKU_ID { get; set; }
        public decimal? WRITE_OFF_QTY { get; set; }
    }
}
