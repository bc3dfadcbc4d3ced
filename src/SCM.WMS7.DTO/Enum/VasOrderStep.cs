namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Flow steps of a VAS order (the Step of its flow processors, an int, whose status row each finds by
    /// that code), with the codes of the assembly order's steps (AssemblyOrderStep): stock-up 10,
    /// allocated 30, picked 50, closed 150 (a VAS order has no status row for 20 or 40, see VasStatus).
    /// </summary>
    public static class VasOrderStep
    {
        public const int Stockup = AssemblyOrderStep.Stockup;
        public const int Allocated = AssemblyOrderStep.Allocated;
        public const int Picked = AssemblyOrderStep.Picked;
        public const int Closed = AssemblyOrderStep.Closed;
    }
}
