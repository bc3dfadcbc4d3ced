namespace SCM.WMS7.DTO.Enum
{
    public enum LaboutTaskStatus
    {
        New,
        Processing,
        Complete,
    }
}
