namespace SCM.WMS7.DTO.Enum
{
    public enum CommonStatus
    {
        Cancelled,
        New,
        Closed,
        WaitAudit,
        Submited,
        Picked,
        PartialPicked,
        Open,
        Available,
    }
}
