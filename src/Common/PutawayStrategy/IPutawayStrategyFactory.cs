/*
 * Creates an IPutawayStrategy from the same strategy and putaway detail pair that
 * IPutawayStrategy.Init takes.
 */
using SCM.WMS7.Model.Models;


namespace SCM.WMS7.Service.Common.PutawayStrategy
{
    /// <summary>
    /// 上架策略工厂
    /// </summary>
    public interface IPutawayStrategyFactory
    {
        IPutawayStrategy CreateStrategy(putaway_strategy strategy, putaway_detail data);
    }
}
