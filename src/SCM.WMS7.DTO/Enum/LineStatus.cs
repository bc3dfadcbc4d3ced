namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class LineStatus
    {
        public const int FullyCommit = 10;
        public const int Cancelled = 160;
        public const int Closed = 150;
    }
}
