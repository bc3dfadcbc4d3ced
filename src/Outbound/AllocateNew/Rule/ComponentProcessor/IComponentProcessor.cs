using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Service.Inv.AllocationInvProvide;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor;

/// <summary>
/// 组件处理器
/// </summary>
public interface IComponentProcessor
{
    /// <summary>
    /// 获取下一组件
    /// </summary>
    ComponentRelationDTO Next { get; }

    /// <summary>
    /// 完成后关联组件
    /// </summary>
    bool IsComplete { get; set; }

    /// <summary>
    /// 初始化
    /// </summary>
    /// <param name="flow"></param>
    /// <param name="allocationInvProvide"></param>
    void Init(ComponentRelationDTO flow,  IAllocationInvProvide allocationInvProvide);

    /// <summary>
    /// 执行当前组件的逻辑
    /// </summary>
    void Execute();

    /// <summary>
    /// 退出
    /// </summary>
    void Exit();
}
