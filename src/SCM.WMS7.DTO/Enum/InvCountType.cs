namespace SCM.WMS7.DTO.Enum
{
    public enum InvCountType
    {
        FST,
        REC,
    }
}
