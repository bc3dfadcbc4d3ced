/*
 * Nine task kinds numbered 0 to 8; Default is 7, while default(DeviceDetailTaskType) is PickTask
 * at 0.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum DeviceDetailTaskType
    {
        PickTask,
        StockTakingTask,
        LpnWhole,
        WmsToLoc,
        PickDetailTask,
        Transfer,
        ReplenishMoveTask,
        Default,
        OnlyOne,
    }
}
