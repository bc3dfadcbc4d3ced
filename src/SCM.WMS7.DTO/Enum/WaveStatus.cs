namespace SCM.WMS7.DTO.Enum
{
    public enum WaveStatus
    {
        Allocated,
        PartAllocated,
        New,
        PartStockup,
        PartPicked,
        Stockup,
        Picked,
        PartShipped,
        Shipped,
        Cancelled,
        Closed,
        Hands,
        PartHands,
        Reviewed,
        PartReviewed,
    }
}
