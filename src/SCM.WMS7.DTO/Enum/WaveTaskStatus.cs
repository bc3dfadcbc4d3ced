namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes of WaveTaskStatus, stored and compared as text; each member's value is its name.
    /// </summary>
    public static class WaveTaskStatus
    {
        public const string Assigned = "Assigned";
        public const string Provide = "Provide";
        public const string New = "New";
        public const string Picked = "Picked";
        public const string Picking = "Picking";
        public const string ProvideOnly = "ProvideOnly";
        public const string Cancelled = "Cancelled";
    }
}
