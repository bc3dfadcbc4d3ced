namespace SCM.WMS7.DTO.Enum
{
    public enum ShippingContainerStatus
    {
        New,
        PartPick,
        Review,
        Shipped,
        Load,
        Pick,
        PartReview,
        Closed,
        PartShipped,
        Weight,
        PartLoad,
        PickingPlaced,
        PartialPicking,
        Open,
        Created,
    }
}
