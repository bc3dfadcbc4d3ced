using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The v_maintenance_tracking_serial row as the UI edits and lists it (registered against v_maintenance_tracking_serial with AddModelDto in RegisterOraModel).
    /// </summary>
    public class VMaintenanceTrackingSerialQueryDTO
    {
    }
}
