namespace SCM.WMS7.DTO.Enum
{
    public enum CommonFlag
    {
        No,
        Yes,
    }
}
