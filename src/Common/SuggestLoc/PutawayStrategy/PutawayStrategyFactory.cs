using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.SuggestLoc.AreaArrangeRule;

namespace SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy
{
    /// <summary>
    /// 上架策略工厂
    /// </summary>
    public class PutawayStrategyFactory
    {
    }
}
