namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// The status of a move's pick line (inv_move_pick_detail.MOVE_STATUS_SC): an allocated line waiting to be
    /// confirmed is stored as 10 (InvFunction.ExecuteMoveAllocate), which the whole-order confirmations take.
    /// </summary>
    public enum MoveStatusEnum
    {
        Allocated = 10,
    }
}
