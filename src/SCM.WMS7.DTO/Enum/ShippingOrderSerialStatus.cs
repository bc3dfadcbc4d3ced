namespace SCM.WMS7.DTO.Enum
{
    public enum ShippingOrderSerialStatus
    {
        New,
        Shipped,
        Confirmed,
    }
}
