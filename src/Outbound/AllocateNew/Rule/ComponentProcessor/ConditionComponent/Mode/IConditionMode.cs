using SCM.WMS7.Model.Models;
namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Mode
{
    /// <summary>
    /// 条件模式
    /// 一个条件设置组件 由一种条件模式与一种或多种条件策略构成
    /// 条件模式  筛选模式
    /// 自定义 全部匹配（OR） 全部不匹配(NOT OR) 任意匹配(AND) 任意不匹配(NOT AND)  当时这些模式目前仅有一个模式使用 所以保留匹配方式属性 后期扩展使用
    /// </summary>
    public interface IConditionMode
    {
        /// <summary>
        /// Tells the flow whether it may still move on to the next component when Decide finds no
        /// match. Each mode sets this, so the no-match behaviour can differ between modes.
        /// </summary>
        bool IsCanGoNextIfNoMatchResult { get; }

        /// <summary>
        /// Must be called before Decide. The mode reads its settings from the condition component
        /// given here.
        /// </summary>
        void Init(condition_component component);

        /// <summary>
        /// Returns the decision as a string. Callers should treat the value as this mode's own
        /// result, not as a true/false flag.
        /// </summary>
        string Decide();
    }
}
