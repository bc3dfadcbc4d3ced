using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.SortStrategy;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Sort;

/// <summary>
/// 库存排序策略工厂
/// </summary>
public interface ISortStrategyFactory
{
    /// <summary>
    /// 创建库存排序策略
    /// </summary>
    /// <param name="component"></param>
    /// <returns></returns>
    ISortStrategy CreateStrategy(allocate_component component);
}
