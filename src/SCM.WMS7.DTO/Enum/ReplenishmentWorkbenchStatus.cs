/*
 * Eight statuses numbered 0 to 7; 发放 is 0 and 重补 is 7.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ReplenishmentWorkbenchStatus
    {
        发放,
        正在补货,
        等待呼叫,
        等待排队,
        补货,
        补货完成,
        配置中任务,
        重补,
    }
}
