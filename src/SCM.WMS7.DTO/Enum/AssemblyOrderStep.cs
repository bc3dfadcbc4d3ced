namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// The steps an assembly (or disassembly) order's status rows are found by: AssemblyService.3's status update switches
    /// on allocate 30, pick 50, assemble 70 and putaway 90 (AssemblyOrderStatus holds the same codes). Stockup only names
    /// the stock-up flow processors' registration.
    /// </summary>
    public static class AssemblyOrderStep
    {
        public const int Allocated = 30;
        public const int Assemlby = 70;
        public const int Picked = 50;
        public const int Stockup = 10;
        public const int Closed = 150;
        public const int Canceled = 160;
    }
}
