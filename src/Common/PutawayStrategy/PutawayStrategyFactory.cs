using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.PutawayStrategy
{
    public class PutawayStrategyFactory : IPutawayStrategyFactory
    {
        private IWmsWorkContext unity;
        public PutawayStrategyFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public IPutawayStrategy CreateStrategy(putaway_strategy strategy, putaway_detail data)
        {
            IPutawayStrategy result;
            // Only PTS10 and PTS12 resolve by their own id; any other strategy id falls back to
            // the default strategy, registered under NoneStrategy (Tools/ServiceRegister.cs).
            if (strategy.PUTAWAY_STRATEGY_ID.IsIn(
                SCM.WMS7.DTO.Enum.PutawayStrategy.PTS10.ToString(), // 剩余空间最小上架容器
                SCM.WMS7.DTO.Enum.PutawayStrategy.PTS12.ToString())) // 货位双伸
            {
                result = unity.Resolve<IPutawayStrategy>(strategy.PUTAWAY_STRATEGY_ID);
            }
            else
            {
                result = unity.Resolve<IPutawayStrategy>(SCM.WMS7.DTO.Enum.PutawayStrategy.NoneStrategy.ToString());
            }

            // Init runs on every created instance before it is returned, so callers always get a
            // prepared strategy.
            result.Init(strategy, data);
            return result;
        }
    }
}
