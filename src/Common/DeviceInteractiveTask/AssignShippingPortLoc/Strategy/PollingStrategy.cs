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

        /// <summary>
        /// Takes the rule's ports (OUT_LOC, comma separated) in turn: the one after the port the
        /// latest task was given; the first when none was.
        /// </summary>
        public override string GetShippingPortLoc()
        {
            var locs = (ruleDetail.OUT_LOC ?? string.Empty).Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).ToList();
            if (locs.Count == 0)
            {
                return null;
            }
            var last = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>()
                .GetQueryableByQuery<device_interactive_task>(n => locs.Contains(n.SHIPPING_PORT_LOC), false)
                .OrderByDescending(n => n.CREATED_DATE)
                .Select(n => n.SHIPPING_PORT_LOC)
                .FirstOrDefault();
            return locs[(locs.IndexOf(last) + 1) % locs.Count];
        }
    }
}
