namespace SCM.WMS7.DTO.Enum
{
    public enum HandoverStatus
    {
        New,
        Closed,
        PartShipped,
        Handover,
        PartHandover,
        Shipped,
    }
}
