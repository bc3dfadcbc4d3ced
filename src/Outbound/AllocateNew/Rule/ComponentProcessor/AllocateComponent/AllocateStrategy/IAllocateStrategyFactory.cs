using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateStrategy;

/// <summary>
/// 分配策略工厂
/// </summary>
public interface IAllocateStrategyFactory
{
    /// <summary>
    /// 创建分配策略
    /// </summary>
    /// <param name="component"></param>
    /// <returns></returns>
    IAllocateStrategy CreateStrategy(allocate_component component);
}
