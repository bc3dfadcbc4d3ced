using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Strategy
{
    /// <summary>
    /// Builds condition strategies. It also reports whether the only condition is the allocate
    /// quantity.
    /// </summary>
    public interface IConditionStrategyFactory
    {
        /// <summary>
        /// 是由 分配数量一个条件进行判断 没有任何其他条件
        /// 其意义是 在流程中 可以不进入进入过滤库存流程
        /// 例如满足 当 分配数量 = 1  时  启动百分百匹配方式分配库存
        /// </summary>
        bool IsAllocateQtyConditionOnly { get; }

        /// <summary>
        /// 创建 条件策略
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        IConditionStrategy CreateStrategy(condition_component component);
    }
}
