namespace SCM.WMS7.DTO.Enum
{
    public enum PickAndSowingWorkbenchStatus
    {
        不在通知队列,
        已分配未处理,
        已完成,
        拣货中,
    }
}
