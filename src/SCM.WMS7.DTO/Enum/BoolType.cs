namespace SCM.WMS7.DTO.Enum
{
    public enum BoolType
    {
        True,
    }
}
