namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Strategy
{
    /// <summary>
    /// 条件设置算法
    /// </summary>
    public interface IConditionStrategy
    {
        /// <summary>
        /// 是否满足配置条件
        /// </summary>
        bool IsSatisfy();
    }
}
