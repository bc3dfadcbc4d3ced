namespace SCM.WMS7.DTO.Enum
{
    public enum AbnormalStatus
    {
        CloseCase,
        Close,
        New,
    }
}
