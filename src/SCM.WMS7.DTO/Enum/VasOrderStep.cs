namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Flow steps of a VAS order (the Step of its flow processors, an int), with the codes of the
    /// assembly order's steps (AssemblyOrderStep): stock-up 10, allocated 20, picked 30, closed 150.
    /// </summary>
    public static class VasOrderStep
    {
        public const int Stockup = 10;
        public const int Allocated = 20;
        public const int Picked = 30;
        public const int Closed = 150;
    }
}
