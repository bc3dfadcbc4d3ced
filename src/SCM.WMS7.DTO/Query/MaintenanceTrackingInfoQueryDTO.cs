namespace SCM.WMS7.DTO.Query
{
    /// <summary>A maintenance tracking info row (v_maintenance_tracking_info_list), as listed.</summary>
    public class MaintenanceTrackingInfoQueryDTO
    {
        public string RECEIPT_ID { get; set; }
        public decimal? RETURN_QTY { get; set; }
        public string SKU_ID { get; set; }
        public decimal? WRITE_OFF_QTY { get; set; }
    }
}
