namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants. They stand in the order of the
    /// flow: the status steps of an order are built from the members in declaration order.
    /// </summary>
    public static class InvMoveStatus
    {
        public const int New = 10;
        public const int PartAllocated = 15;
        public const int Allocated = 20;
        public const int Picked = 30;
        public const int ReadyToMove = 40;
        public const int AwtAllocate = 50;
        public const int PartConfirmed = 55;
        public const int Confirmed = 60;
        public const int Pickdetail = 70;
        public const int Closed = 150;
    }
}
