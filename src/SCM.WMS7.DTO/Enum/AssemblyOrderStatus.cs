namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class AssemblyOrderStatus
    {
        public const int PartAssemlby = 35;
        public const int Assemlby = 40;
        public const int PartPutaway = 55;
        public const int Putaway = 60;
        public const int New = 10;
        public const int Canceled = 160;
        public const int Picked = 30;
        public const int PartAllocated = 15;
        public const int PartPicked = 25;
        public const int Allocated = 20;
        public const int Closed = 150;
        public const int Moved = 50;
    }
}
