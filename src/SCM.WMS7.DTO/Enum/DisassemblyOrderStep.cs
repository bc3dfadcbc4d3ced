namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class DisassemblyOrderStep
    {
        public const int Stockup = 20;
        // A step's code is the status row it completes (ProcessStepManager's disassembly entries give Allocated the status
        // DisassemblyOrderStatus.Allocated 30 and Picked 50; PickProcessor reads the allocation's row as AssemblyOrderStep.Allocated 30).
        public const int Allocated = 30;
        public const int Picked = 50;
        public const int Closed = 150;
        public const int New = 10;
    }
}
