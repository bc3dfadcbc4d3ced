namespace SCM.WMS7.DTO.Enum
{
    /// <summary>Pre-allocation statuses: 10 new, 20 processing, 30 complete, as the other process statuses.</summary>
    public static class PreallocateStatus
    {
        public const int Complete = 30;
        public const int New = 10;
        public const int Processing = 20;
    }
}
