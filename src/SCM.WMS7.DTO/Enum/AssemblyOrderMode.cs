namespace SCM.WMS7.DTO.Enum
{
    public enum AssemblyOrderMode
    {
        Standard,
        Dynamic,
    }
}
