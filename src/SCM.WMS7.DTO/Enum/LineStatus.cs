namespace SCM.WMS7.DTO.Enum
{
    public enum LineStatus
    {
        FullyCommit,
        Cancelled,
        Closed,
    }
}
