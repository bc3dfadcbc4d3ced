namespace SCM.WMS7.DTO.Enum
{
    public enum SerialStatus
    {
        Received,
        CancelReceiving,
        Removal,
        Fregn,
        ok,
        Shipped,
    }
}
