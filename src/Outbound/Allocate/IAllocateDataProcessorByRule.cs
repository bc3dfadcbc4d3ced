using SCM.WMS7.Service.Outbound.Inv;

namespace SCM.WMS7.Service.Outbound.Allocate;

/// <summary>
/// 根据分配规则分配库存数据
/// </summary>
public interface IAllocateDataProcessorByRule : IAllocateDataProcessor
{
    /// <summary>
    /// 设置动态分配执行工厂
    /// </summary>
    /// <param name="ruleInvProvide"></param>
    void SetAllocateRuleInvProvide(IAllocationRuleInvProvide ruleInvProvide);
}
