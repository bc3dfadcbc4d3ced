using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The v_maintenance_tracking_return_list row as the UI edits and lists it (registered against v_maintenance_tracking_return_list with AddModelDto in RegisterOraModel).
    /// </summary>
    public class MaintenanceTrackingReturnListQueryDto
    {
        public string GUID { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
        public decimal WRITE_OFF_NUM { get; set; }
        public decimal? WRITE_OFF_QTY { get; set; }
    }
}
