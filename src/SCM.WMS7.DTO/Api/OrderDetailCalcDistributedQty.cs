namespace SCM.WMS7.DTO.Api
{
    using QtyType = global::SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty.OrderDetailDistributedQtyType;

    /// <summary>
    /// Lets code outside SCM.WMS7.Service.Common write OrderDetailCalcDistributedQty.OrderDetailDistributedQtyType.X:
    /// the members are the values of the real enum
    /// (SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty.OrderDetailDistributedQtyType).
    /// </summary>
    public static class OrderDetailCalcDistributedQty
    {
        public static class OrderDetailDistributedQtyType
        {
            public const QtyType Stockup = QtyType.Stockup;
            public const QtyType Allocate = QtyType.Allocate;
            public const QtyType PreAllocate = QtyType.PreAllocate;
        }
    }
}
