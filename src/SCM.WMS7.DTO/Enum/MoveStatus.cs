namespace SCM.WMS7.DTO.Enum
{
    public enum MoveStatus
    {
        New,
        InProgress,
        Waiting,
    }
}
