/*
 * Reads the task limit from the cached system setting and, when it applies, hands the passage list
 * to a PassagesTaskLimitProcessMitano resolved from the work context. That processor reorders the
 * same list instance in place, so the caller sees the new order without a return value.
 */
using System.Collections.Generic;
using Quantum.Framework;

using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.PutawayLocGroup;

namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    public class PassagesTaskLimitProcessStrategy
    {
        private Quantum.Framework.IWmsWorkContext unity;

        public PassagesTaskLimitProcessStrategy(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// The limit applies only when setting SYS-Mitano-10007 is positive. Otherwise passages
        /// keep their computed order.
        /// </summary>
        public void Process(List<int> passages)
        {
            // The setting's text is converted to decimal and passed on as the per-passage count at
            // which a passage is moved to the end.
            decimal taskLimit = CacheSysSetting.GetSettingValue(unity, "SYS-Mitano-10007").ToDecimal();
            if (taskLimit > 0)
            {
                unity.Resolve<PassagesTaskLimitProcessMitano>().Process(passages, taskLimit);
                return;
            }

        }
    }
}
