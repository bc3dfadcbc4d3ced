namespace SCM.WMS7.DTO.Enum
{
    public enum DeliveryRequestStatus
    {
        New,
        Audited,
        Closed,
    }
}
