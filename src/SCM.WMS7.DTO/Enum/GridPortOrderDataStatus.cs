namespace SCM.WMS7.DTO.Enum
{
    public enum GridPortOrderDataStatus
    {
        New,
        Complete,
        Close,
    }
}
