namespace SCM.WMS7.DTO.Enum
{
    public enum YNStatus
    {
        Y,
        N,
    }
}
