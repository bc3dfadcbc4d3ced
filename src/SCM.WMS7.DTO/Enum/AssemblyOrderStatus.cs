namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// The steps are the code's own: AssemblyService.3's status update takes the step (allocate 30, pick 50, assemble 70,
    /// putaway 90) and finds the order's status row of that code, and a new order's status rows are made for every code
    /// but 20, 40, 51, 60 and 80 (AssemblyService.2, AssemblyOrderProcessService): the part codes, and Moved, the picked
    /// state of over-allocated consumables (AssemblyService.5); a customer's query counts 70 and above as assembled
    /// (LFService.13).
    /// </summary>
    public static class AssemblyOrderStatus
    {
        public const int PartAssemlby = 60;
        public const int Assemlby = 70;
        public const int PartPutaway = 80;
        public const int Putaway = 90;
        public const int New = 10;
        public const int Canceled = 160;
        public const int Picked = 50;
        public const int PartAllocated = 20;
        public const int PartPicked = 40;
        public const int Allocated = 30;
        public const int Closed = 150;
        public const int Moved = 51;
    }
}
