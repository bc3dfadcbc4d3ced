namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Statuses of the pick-and-sow workbench, in the workbench's status field beside WorkbenchStatus;
    /// 已分配未处理 is the workbench's own (the pick-and-sow checks it as WorkbenchStatus.已分配未处理 and
    /// sorts it as its own).
    /// </summary>
    public enum PickAndSowingWorkbenchStatus
    {
        不在通知队列,
        已分配未处理 = WorkbenchStatus.已分配未处理,
        已完成,
        拣货中,
    }
}
