namespace SCM.WMS7.DTO.Enum
{
    public enum GridPortStatus
    {
        New,
        Open,
        Hold,
    }
}
