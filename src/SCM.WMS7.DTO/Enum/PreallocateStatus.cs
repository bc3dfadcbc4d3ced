namespace SCM.WMS7.DTO.Enum
{
    public enum PreallocateStatus
    {
        Complete,
        New,
        Processing,
    }
}
