namespace SCM.WMS7.DTO.Enum
{
    public enum ReceiptSerialStatus
    {
        RECEIVED,
        New,
        Received,
    }
}
