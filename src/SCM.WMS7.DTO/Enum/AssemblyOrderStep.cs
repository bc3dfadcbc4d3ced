namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class AssemblyOrderStep
    {
        public const int Allocated = 20;
        public const int Assemlby = 40;
        public const int Picked = 30;
        public const int Stockup = 10;
        public const int Closed = 150;
        public const int Canceled = 160;
    }
}
