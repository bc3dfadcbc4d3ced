namespace SCM.WMS7.DTO.Enum
{
    public enum InvMoveStatus
    {
        New,
        Confirmed,
        Allocated,
        PartConfirmed,
        PartAllocated,
        Closed,
        ReadyToMove,
        AwtAllocate,
        Pickdetail,
        Picked,
    }
}
