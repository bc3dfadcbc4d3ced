namespace SCM.WMS7.DTO.Enum
{
    public enum FlowStatus
    {
        New,
        Processing,
        Complete,
    }
}
