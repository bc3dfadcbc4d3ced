namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class DisassemblyOrderStep
    {
        public const int Stockup = 20;
        public const int Allocated = 40;
        public const int Picked = 30;
        public const int Closed = 150;
        public const int New = 10;
    }
}
