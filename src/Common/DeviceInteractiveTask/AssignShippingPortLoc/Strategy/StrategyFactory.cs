/*
 * Keeps the work context passed to its constructor in a private field. No other members are
 * declared here.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.AssignShippingPortLoc.Strategy
{
    public class StrategyFactory
    {
        /// <summary>
        /// 容器
        /// </summary>
        /// <param name="unity"></param>
        public StrategyFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// 工作区
        /// </summary>
        private IWmsWorkContext unity;
    }
}
