namespace SCM.WMS7.DTO.Enum
{
    public enum InvSerialStatus
    {
        New,
        Shipped,
        SerialActive,
        WaitingShipping,
        WaitShipping,
        SHIP,
        Hold,
        Open,
        Freeze,
    }
}
