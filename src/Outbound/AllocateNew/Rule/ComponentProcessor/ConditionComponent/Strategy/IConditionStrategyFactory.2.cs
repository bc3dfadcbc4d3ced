/*
 * Declares a factory that turns a stored condition_component into an IConditionStrategy, whose
 * IsSatisfy gives a yes/no answer.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Strategy
{
    /// <summary>
    /// 条件设置算法
    /// </summary>
    public interface IConditionStrategyFactory
    {
        bool IsAllocateQtyConditionOnly { get; }

        IConditionStrategy CreateStrategy(condition_component component);
    }
}
