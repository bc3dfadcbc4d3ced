namespace SCM.WMS7.DTO.Other
{
    /// <summary>
    /// Order statuses as the code casts them to int and compares them with shipping_order.ORDER_STATUS_SC:
    /// the order's codes (OrderStatus): Open 10, PickCompleted 30 (picked), ShippingProcessing 55 (part
    /// shipped), Shipped 60, Closed 150, Cancel 160. Stop, Deleted and the one-letter states of the
    /// review (D, X, W, C, S, T, I, R) have no code shown and take values of their own.
    /// </summary>
    public enum ShippingOrderStatus
    {
        Open = 10,
        PickCompleted = 30,
        ShippingProcessing = 55,
        Shipped = 60,
        Closed = 150,
        Cancel = 160,
        Stop = 170,
        Deleted = 180,
        D = 1,
        X = 2,
        W = 3,
        C = 4,
        S = 5,
        T = 6,
        I = 7,
        R = 8,
        GetDBStatus = 9,
    }
}
