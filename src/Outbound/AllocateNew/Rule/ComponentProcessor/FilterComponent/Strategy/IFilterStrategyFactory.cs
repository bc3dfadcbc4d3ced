using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.FilterStrategy;
namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Strategy
{
    /// <summary>
    /// 库存筛选策略
    /// 一个库存筛选组件由 一种或多种库存筛选模式 与 一种或多种库存筛选策略组成
    /// 库存筛选策略 支持 任意匹配（and） or组合的 多条件匹配  相对单个 这是多条件匹配，所以是策略，相对单个库存筛选模式 组成 一个模式
    /// 主要功能用于  过滤库存
    /// </summary>
    public interface IFilterStrategyFactory
    {
        /// <summary>
        /// 创建 库存筛选策略
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        IFilterStrategy CreateStrategy(inv_filter_component component);
    }
}
