namespace SCM.WMS7.DTO.Enum
{
    public enum IntransitStatus
    {
        PartReceived,
        Received,
        Submit,
        New,
        Closed,
    }
}
