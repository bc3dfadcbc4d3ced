/*
 * Returns strategies for convergence rule details. One rule-limit strategy is built on first use
 * from services resolved through the context. It is then re-initialised with each requested detail
 * and returned, so every caller of one factory shares that instance and its cached pick lines.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.LocConvergeAssign.DataProvide;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.LocConvergeAssign.Strategy
{
    /// <summary>
    /// 集货位指派策略
    /// 目前是短暂的是根据集货位规则的限制动态的匹配
    /// </summary>
    public partial class LocConvergeAssignStrategyFactory : ILocConvergeAssignStrategyFactory
    {
        private readonly IWmsWorkContext unity;
        private LocConvergeAssignByRuleLimitStrategy ruleLimitStrategy;
        public LocConvergeAssignStrategyFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public ILocConvergeAssignStrategy Create(location_converge_rule_detail rule)
        {
            if (ruleLimitStrategy == null)
            {
                ruleLimitStrategy = new LocConvergeAssignByRuleLimitStrategy(unity.Resolve<CacheOwnerInfo>(), unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>(), unity.Resolve<IDataProvide>(), rule);
            }
            // Runs on every call, so the shared instance always carries the latest detail.
            ruleLimitStrategy.Init(rule);
            return ruleLimitStrategy;
        }
    }
}
