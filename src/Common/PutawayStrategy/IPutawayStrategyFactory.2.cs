/*
 * Factory that builds an IPutawayStrategy from a strategy record and a putaway detail.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.PutawayStrategy
{
    public interface IPutawayStrategyFactory
    {
        IPutawayStrategy CreateStrategy(putaway_strategy strategy, putaway_detail data);
    }
}
