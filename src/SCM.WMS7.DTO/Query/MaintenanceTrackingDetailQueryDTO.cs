using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The v_maintenance_tracking_detail row as the UI edits and lists it (registered against v_maintenance_tracking_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class MaintenanceTrackingDetailQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string MAINTENANCE_TRACKING_ID { get; set; }
    }
}
