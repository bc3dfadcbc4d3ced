namespace SCM.WMS7.DTO.Enum
{
    public enum InvArrangeStatus
    {
        New,
        Complete,
        Arrange,
    }
}
