namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a maintenance tracking order (maintenance_tracking.TRACKING_STATUS_SC, an int). New is 10
    /// (the code selects new orders with TRACKING_STATUS_SC == 10); Confirm 60 and Cancel 160 follow the other
    /// order statuses of the project (Confirmed = 60, Cancelled = 160) and are not confirmed by the code.
    /// </summary>
    public static class MaintenanceTranckingStatus
    {
        public const int New = 10;
        public const int Confirm = 60;
        public const int Cancel = 160;
    }
}
