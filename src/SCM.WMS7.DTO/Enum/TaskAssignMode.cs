namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Names task assignment modes, from assign-all and stockup to wave, order and batch variants.
    /// </summary>
    public enum TaskAssignMode
    {
        AssignAll,
        StockupTask,
        ByWaveId,
        Wave,
        Order,
        BATCH_MERGE,
        BATCH_NORMAL,
    }
}
