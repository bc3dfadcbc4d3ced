/*
 * Supplies the strategy for cancelling wave pick tasks by resolving it from the given work
 * context.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.WavePickTask.CancelWavePickTaskStrategy
{
    public class CancelWavePickTaskStrategyFactory
    {
        /// <summary>
        /// 创建取消波次拣货策略工厂实例
        /// </summary>
        /// <returns></returns>
        public static ICancelWavePickTaskStrategy CreateInstance(IWmsWorkContext unity)
        {
            // Always returns the default strategy, whatever the context holds.
            return unity.Resolve<DefaultCancelWavePickTaskStrategy>();
        }
    }
}
