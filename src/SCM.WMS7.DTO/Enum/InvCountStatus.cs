namespace SCM.WMS7.DTO.Enum
{
    public enum InvCountStatus
    {
        Counted,
        Recounted,
        InCounting,
        CReleased,
        InRecounting,
        RCReleased,
        New,
        Confirmed,
        Closed,
        Miss,
        PartConfirmed,
        Editted,
    }
}
