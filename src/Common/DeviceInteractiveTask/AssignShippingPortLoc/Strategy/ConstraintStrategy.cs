/*
 * Returns the matched rule detail's OUT_LOC unchanged as the port; this strategy is chosen when
 * OUT_LOC holds one port with no comma.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.AssignShippingPortLoc.Strategy
{
    /// <summary>
    /// 约束出出库口策略
    /// </summary>
    public class ConstraintStrategy : StrategyBase
    {
        public ConstraintStrategy(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// 获取出库口
        /// </summary>
        public override string GetShippingPortLoc()
        {
            return ruleDetail.OUT_LOC;
        }
    }
}
