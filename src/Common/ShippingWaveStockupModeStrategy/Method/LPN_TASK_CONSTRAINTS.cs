/*
 * Declares the enum LPN_TASK_CONSTRAINTS, whose only value, ThisLpn, has ordinal zero.
 */
namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Method
{
    public enum LPN_TASK_CONSTRAINTS
    {
        ThisLpn,
    }
}
