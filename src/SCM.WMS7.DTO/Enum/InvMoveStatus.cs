namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants. The status steps of an order are
    /// built from the members in declaration order (all but the "Part" ones), and a step is refused while an earlier one
    /// has not begun: the core flow's steps (New, Allocated, Confirmed) come first, Closed last; Picked, ReadyToMove,
    /// AwtAllocate and Pickdetail are line and pick statuses of customer code, steps the core flow never runs.
    /// </summary>
    public static class InvMoveStatus
    {
        public const int New = 10;
        public const int PartAllocated = 15;
        public const int Allocated = 20;
        public const int PartConfirmed = 55;
        public const int Confirmed = 60;
        public const int Picked = 30;
        public const int ReadyToMove = 40;
        public const int AwtAllocate = 50;
        public const int Pickdetail = 70;
        public const int Closed = 150;
    }
}
