namespace SCM.WMS7.DTO.Enum
{
    public enum PutawayStatus
    {
        Closed,
        Complete,
        Processing,
        New,
        Sended,
        Reverse,
        Done,
        Unprocessed,
    }
}
