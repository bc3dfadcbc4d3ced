namespace SCM.WMS7.DTO.Other
{
    public enum ShippingOrderStatus
    {
        Closed,
        Cancel,
        ShippingProcessing,
        PickCompleted,
        Shipped,
        D,
        X,
        W,
        C,
        S,
        T,
        I,
        Stop,
        Deleted,
        Open,
        GetDBStatus,
        R,
    }
}
