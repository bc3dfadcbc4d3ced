using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.FilterStrategy;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Filter;

/// <summary>
/// 库存过滤策略工厂
/// </summary>
public interface IFilterStrategyFactory
{
    /// <summary>
    /// 创建库存过滤策略
    /// </summary>
    /// <param name="component"></param>
    /// <returns></returns>
    IFilterStrategy CreateStrategy(allocate_component component);
}
