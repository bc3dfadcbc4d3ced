namespace SCM.WMS7.Model.Enums
{
    /// <summary>
    /// Storage order status codes, compared with the int ORDER_STATUS_SC columns. 已创建 ("created") is
    /// the new-order status, 10 on the order status scale (OrderStatus.New).
    /// </summary>
    public static class StorageOrderStatus
    {
        /// <summary>Created (new).</summary>
        public const int 已创建1 = 10;
    }
}
