namespace SCM.WMS7.Service.Common.OutboundStrategy
{
    /// <summary>
    /// 出库策略构造函数
    /// </summary>
    public class OutboundStrategyValidationBuilder
    {
    }
}
