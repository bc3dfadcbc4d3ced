namespace SCM.WMS7.DTO.Enum
{
    public enum InvMoveType
    {
        CancelPicked,
        CancelAllocated,
        TemporaryLocation,
        Normal,
        Replenishment,
    }
}
