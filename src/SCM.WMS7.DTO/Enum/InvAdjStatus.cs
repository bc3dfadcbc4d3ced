namespace SCM.WMS7.DTO.Enum
{
    public enum InvAdjStatus
    {
        New,
        Confirmed,
        PartConfirmed,
    }
}
