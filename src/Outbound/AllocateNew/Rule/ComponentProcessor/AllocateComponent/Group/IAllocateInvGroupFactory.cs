using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Group;

/// <summary>
/// 库存分组工厂
/// </summary>
public interface IAllocateInvGroupFactory
{
    /// <summary>
    /// 创建库存分组策略
    /// </summary>
    /// <param name="component"></param>
    /// <returns></returns>
    IAllocateInvGroup Create(allocate_component component);
}
