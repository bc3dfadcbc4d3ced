namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// The statuses every workbench writes into its status field (WorkbenchServiceBase), beside the
    /// statuses of its own kind (PutawayWorkbenchStatus, ReplenishmentWorkbenchStatus,
    /// PickAndSowingWorkbenchStatus) in the same field: the put-away workbench sorts ReturnLocation among
    /// its own statuses, so these codes must not be one of theirs. No code is shown: they take 10 to 50.
    /// An enqueued order is the one the pick-and-sow workbench launches as assigned and not yet processed
    /// (Enqueue writes what its Launch checks and its list sorts), so 已分配未处理 is Enqueue's code.
    /// </summary>
    public enum WorkbenchStatus
    {
        Enqueue = 10,
        Pending = 20,
        已分配未处理 = Enqueue,
        等待执行 = 40,
        ReturnLocation = 50,
    }
}
