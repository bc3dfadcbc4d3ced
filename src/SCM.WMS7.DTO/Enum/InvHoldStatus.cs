namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// The hold statuses of a count's holds, in the same column as HoldStatus (inv_hold.HOLD_STATUS_SC):
    /// Hold and PartRelease are HoldStatus.Hold (10) and HoldStatus.PartUnHold (20). The count states have no
    /// code shown and take values of their own.
    /// </summary>
    public enum InvHoldStatus
    {
        Hold = HoldStatus.Hold,
        PartRelease = HoldStatus.PartUnHold,
        HoldInitial = 40,
        HoldTransfered = 50,
        Counting = 60,
        PendingRelease = 70,
        WaitRelease = 80,
    }
}
