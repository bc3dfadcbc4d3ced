namespace SCM.WMS7.DTO.Enum
{
    public enum InvHoldStatus
    {
        HoldTransfered,
        HoldInitial,
        Counting,
        Hold,
        PendingRelease,
        WaitRelease,
        PartRelease,
    }
}
