namespace SCM.WMS7.DTO.Enum
{
    /// <summary>How storage billing data is generated (owner.STORAGE_GEN_MODE, e.g. "DailyInv").</summary>
    public static class StorageGenMode
    {
        public const string DailyInv = "DailyInv";
        public const string Outbound = "Outbound";
    }
}
