namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a VAS order and its lines (VAS_STATUS_SC, an int column: the code compares, assigns
    /// and passes the members as ints). The code reads VAS, assembly and disassembly orders on one scale
    /// (the work orders with picked goods: VAS_STATUS_SC, ASSEMBLY_STATUS and DISASSEMBLY_STATUS IN
    /// ('40','50','60','80'); IN (20,30,40,60)), so the VAS states take the assembly order's codes
    /// (AssemblyOrderStatus): PartVas 35, Vas 40, PartPutaway 55, Putaway 60.
    /// </summary>
    public static class VasStatus
    {
        public const int New = 10;
        public const int PartAllocated = 15;
        public const int Allocated = 20;
        public const int PartPicked = 25;
        public const int Picked = 30;
        public const int PartVas = AssemblyOrderStatus.PartAssemlby;
        public const int Vas = AssemblyOrderStatus.Assemlby;
        public const int PartPutaway = AssemblyOrderStatus.PartPutaway;
        public const int Putaway = AssemblyOrderStatus.Putaway;
        public const int Closed = 150;
    }
}
