namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a move order (inv_move.MOVE_STATUS_SC, an int column): "10-新建，20-执行中" as the
    /// code that reads them says. Waiting has no code shown and takes 15.
    /// </summary>
    public enum MoveStatus
    {
        New = 10,
        Waiting = 15,
        InProgress = 20,
    }
}
