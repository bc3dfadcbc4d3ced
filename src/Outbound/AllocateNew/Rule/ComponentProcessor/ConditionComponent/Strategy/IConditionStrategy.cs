namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Strategy
{
    /// <summary>
    /// 条件策略
    /// 一个条件设置组件 由一种条件模式与一种或多种条件策略构成
    /// 按库存属性设置条件
    /// 按规则属性设置条件
    /// 按分配数量设置条件
    /// 按订单信息设置条件
    /// 按客户信息设置条件
    /// 可扩展自定义条件
    /// </summary>
    public interface IConditionStrategy
    {
        /// <summary>
        /// Takes no arguments, so each strategy must already hold what it tests from the moment it
        /// was created.
        /// </summary>
        bool IsSatisfy();
    }
}
