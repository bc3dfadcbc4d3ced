using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Mode
{
    /// <summary>
    /// 条件模式
    /// </summary>
    public interface IConditionMode
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="component"></param>
        void Init(condition_component component);

        /// <summary>
        /// 决策
        /// </summary>
        /// <returns></returns>
        string Decide();

        /// <summary>
        /// 如果没有匹配结果，能否向下
        /// </summary>
        bool IsCanGoNextIfNoMatchResult { get; }
    }
}
