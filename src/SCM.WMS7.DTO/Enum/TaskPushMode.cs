namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Names task push modes BeSendByServer, Single and Standard, numbered from zero.
    /// </summary>
    public enum TaskPushMode
    {
        BeSendByServer,
        Single,
        Standard,
    }
}
