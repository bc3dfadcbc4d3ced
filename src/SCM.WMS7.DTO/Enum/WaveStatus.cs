namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status or step codes of WaveStatus (an int column: the code compares, assigns and passes the
    /// members as ints). Values follow the status scale the code shows for orders and receipts
    /// (New 10, allocated 20, picked 30, reviewed 40, shipped 60, closed 150, cancelled 160);
    /// the stock-up states are their own codes: the open waves are 15, 20, 25, 35, 41, 45, 55, 75
    /// and 80, a wave's stock-up row in wave_status is STATUS 80, and the stock-up pick takes the
    /// waves at 75 or 80 (PartStockup 75, Stockup 80); the code tells Stockup from Allocated.
    /// </summary>
    public static class WaveStatus
    {
        public const int Allocated = 20;
        public const int PartAllocated = 15;
        public const int New = 10;
        public const int PartStockup = 75;
        public const int PartPicked = 25;
        public const int Stockup = 80;
        public const int Picked = 30;
        public const int PartShipped = 55;
        public const int Shipped = 60;
        public const int Cancelled = 160;
        public const int Closed = 150;
        public const int Hands = 52;
        public const int PartHands = 51;
        public const int Reviewed = 40;
        public const int PartReviewed = 35;
    }
}
