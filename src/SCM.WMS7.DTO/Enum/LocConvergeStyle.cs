namespace SCM.WMS7.DTO.Enum
{
    public enum LocConvergeStyle
    {
        Customer,
        Wave,
        Order,
    }
}
