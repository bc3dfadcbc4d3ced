namespace SCM.WMS7.Service.OrderChange;

/// <summary>
/// 订单变更处理器
/// </summary>
public interface IOrderChangeProcessor
{
#if CANNOT_COMPILE // nobody implements or calls it
    /// <summary>
    /// 重试机制
    /// </summary>
    void OrderChangeRetry();
#endif
}
