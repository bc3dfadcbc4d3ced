namespace SCM.WMS7.DTO.Enum
{
    /// <summary>The replenishment modes (REPLENISHMENT_MODE, e.g. "STD", "ORDER").</summary>
    public static class ReplenishmentMode
    {
        public const string Manual = "Manual";
        public const string STD = "STD";
        public const string ORDER = "ORDER";
    }
}
