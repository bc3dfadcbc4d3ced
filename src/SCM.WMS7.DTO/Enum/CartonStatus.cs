namespace SCM.WMS7.DTO.Enum
{
    public enum CartonStatus
    {
        New,
        Complete,
        Weight,
        Processing,
        Hands,
    }
}
