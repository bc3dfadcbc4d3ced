namespace SCM.WMS7.DTO.Enum
{
    public enum ReplacementOrderStatus
    {
        Confirm,
        New,
    }
}
