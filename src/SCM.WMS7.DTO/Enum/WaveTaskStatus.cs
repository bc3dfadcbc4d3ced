namespace SCM.WMS7.DTO.Enum
{
    public enum WaveTaskStatus
    {
        Assigned,
        Provide,
        New,
        Picked,
        Picking,
        ProvideOnly,
        Cancelled,
    }
}
