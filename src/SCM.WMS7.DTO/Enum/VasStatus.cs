namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a VAS order and its lines (VAS_STATUS_SC, an int column: the code compares, assigns
    /// and passes the members as ints), on the assembly order's scale (AssemblyOrderStatus): the order's
    /// status update (VasOrderService.UpdateOrderStatus) takes Allocated, Picked, Vas and Putaway as its step
    /// and switches on 30 (all allocated), 50 (all picked), 70 (all processed) and 90 (all put away); a new
    /// order gets status rows for every code but 20, 40, 60 and 80, the part states; the code reads VAS,
    /// assembly and disassembly orders together (picked goods: IN ('40','50','60','80')).
    /// </summary>
    public static class VasStatus
    {
        public const int New = 10;
        public const int PartAllocated = AssemblyOrderStatus.PartAllocated;
        public const int Allocated = AssemblyOrderStatus.Allocated;
        public const int PartPicked = AssemblyOrderStatus.PartPicked;
        public const int Picked = AssemblyOrderStatus.Picked;
        public const int PartVas = AssemblyOrderStatus.PartAssemlby;
        public const int Vas = AssemblyOrderStatus.Assemlby;
        public const int PartPutaway = AssemblyOrderStatus.PartPutaway;
        public const int Putaway = AssemblyOrderStatus.Putaway;
        public const int Closed = 150;
    }
}
