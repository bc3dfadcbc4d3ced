namespace SCM.WMS7.DTO.Query
{
    /// <summary>A maintenance tracking order (v_maintenance_tracking_list), as listed.</summary>
    public class MaintenanceTrackingQueryDTO
    {
        public string MAINTENANCE_TRACKING_ID { get; set; }
    }
}
