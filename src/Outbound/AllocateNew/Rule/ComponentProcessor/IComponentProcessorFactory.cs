/*
 * Factory for component processors. Create takes a component relation and the
 * IAllocationInvProvide it works over, GetCreated takes the component alone, and Init takes no
 * arguments.
 */
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Service.Inv.AllocationInvProvide;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor;

/// <summary>
/// 组件流程处理器工厂
/// </summary>
public interface IComponentProcessorFactory
{
    void Init();

    IComponentProcessor GetCreated(ComponentRelationDTO component);

    IComponentProcessor Create(ComponentRelationDTO component,IAllocationInvProvide allocationInvProvide);
}
