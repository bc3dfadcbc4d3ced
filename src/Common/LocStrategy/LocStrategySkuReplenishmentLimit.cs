/*
 * Placeholder replenishment check: Check only writes an info log line and never rejects a
 * placement.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common.LocStrategy
{
    /// <summary>
    /// SKU补货限制
    /// </summary>
    public class LocStrategySkuReplenishmentLimit : LocStrategyValidation
    {
        public LocStrategySkuReplenishmentLimit(IWmsWorkContext unity) : base(unity)
        {
        }
        /// <summary>
        /// 检查SKU补货规则，暂无实现
        /// </summary>
        public override void Check()
        {
            // The check can still run alongside the others, since it changes no state.
            LogEx.LogInfo("补货校验，暂无实现");
        }
    }
}
