namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status or step codes of VasStatus (an int column: the code compares, assigns and passes the
    /// members as ints). Values follow the status scale the code shows for orders and receipts
    /// (New 10, allocated 20, picked 30, reviewed 40, shipped 60, closed 150, cancelled 160);
    /// PartVas, Vas, PartPutaway, Putaway have no code on that scale and take distinct values from 200.
    /// </summary>
    public static class VasStatus
    {
        public const int PartPicked = 25;
        public const int PartVas = 200;
        public const int Picked = 30;
        public const int Vas = 210;
        public const int New = 10;
        public const int Allocated = 20;
        public const int PartAllocated = 15;
        public const int PartPutaway = 220;
        public const int Closed = 150;
        public const int Putaway = 230;
    }
}
