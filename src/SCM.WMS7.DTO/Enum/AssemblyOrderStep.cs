namespace SCM.WMS7.DTO.Enum
{
    public enum AssemblyOrderStep
    {
        Allocated,
        Assemlby,
        Picked,
        Stockup,
        Closed,
        Canceled,
    }
}
