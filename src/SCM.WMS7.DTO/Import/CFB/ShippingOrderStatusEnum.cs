namespace SCM.WMS7.DTO.Import.CFB
{
    /// <summary>
    /// A shipping order's ORDER_STATUS_SC as the CFB imports compare it: the order status codes, open 10,
    /// shipped 60 and closed 150 (OrderStatus.Open, Shipped, Closed).
    /// </summary>
    public enum ShippingOrderStatusEnum
    {
        关闭 = 150,
        发货 = 60,
        开放 = 10,
    }
}
