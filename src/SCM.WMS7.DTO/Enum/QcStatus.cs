namespace SCM.WMS7.DTO.Enum
{
    public enum QcStatus
    {
        Complete,
        Processing,
        New,
    }
}
