using Quantum.Framework;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.AssignShippingPortLoc.Strategy
{
    /// <summary>
    /// 轮询策略
    /// </summary>
    public class PollingStrategy : StrategyBase
    {
        /// <summary>
        /// Adds no override, so port selection comes entirely from StrategyBase.
        /// </summary>
        public PollingStrategy(IWmsWorkContext unity) : base(unity)
        {           
        }
    }
}
