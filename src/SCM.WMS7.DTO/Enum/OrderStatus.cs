namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Outbound order status codes (ORDER_STATUS_SC, an int column; the code compares it with
    /// these members and with their ToString()).
    /// Shown by the code: New 10, PartAllocated 15 / Allocated 20 / PartPicked 25 (the
    /// "allocated" filter 15, 20, 25; the SQL "20 分配完成, 25 部分拣货"), Picked 30, Shipped 60
    /// (compared with Closed 150 as the finished states). The others follow the same
    /// progression and are not confirmed by the code. Wave is read only as an operation step
    /// (EXECUTE_OPSTEP_SC, the flow's STEP), so it is the wave step's code.
    /// </summary>
    public static class OrderStatus
    {
        public const int New = 10;
        public const int Open = 10;
        public const int PartAllocated = 15;
        public const int Allocated = 20;
        public const int PartPicked = 25;
        public const int Picking = 25;
        public const int Picked = 30;
        public const int PartReviewed = 35;
        public const int Reviewed = 40;
        public const int PartWeighted = 41;
        public const int Weighted = 42;
        public const int PartShippingContainer = 43;
        public const int ShippingContainer = 44;
        public const int PartOrderLoading = 45;
        public const int OrderLoading = 50;
        public const int PartHands = 51;
        public const int Hands = 52;
        public const int PartShipped = 55;
        public const int Shipped = 60;
        public const int FinishLoading = 65;
        public const int Closed = 150;
        public const int Cancelled = 160;
        public const int Canceled = 160;
        public const int InProgress = 20;
        public const int Confirmed = 30;
        public const int RELEASED = 20;
        public const int Received = 60;
        public const int Wave = OrderOptionStep.Wave;
        public const int VasOrder = 10;
    }
}
