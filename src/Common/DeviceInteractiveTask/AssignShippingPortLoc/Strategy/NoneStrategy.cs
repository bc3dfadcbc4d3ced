/*
 * Returns null, so no port is given; this strategy is chosen when the rule detail's OUT_LOC is
 * empty, and the caller then raises an error.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.AssignShippingPortLoc.Strategy
{
    /// <summary>
    /// 无策略
    /// </summary>
    public class NoneStrategy : StrategyBase
    {
        public NoneStrategy(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// 获取出库口
        /// </summary>
        public override string GetShippingPortLoc()
        {
            return null;
        }
    }
}
