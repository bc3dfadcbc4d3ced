namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a pre-allocation line (int columns): Closed is 150, as the other statuses' Closed.
    /// </summary>
    public static class PreAllocateStatus
    {
        public const int Closed = 150;
    }
}
