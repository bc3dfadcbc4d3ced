using SCM.WMS7.DTO.Api.Request;

namespace SCM.WMS7.Service.Inbound.Tally
{
    /// <summary>
    /// ILoadProvider管理者，过程存储
    /// 统一获取ILoadProvider
    /// 多个ILoadProvider应有不同的OrderIdInfo但同一过程类型
    /// 不知道，暂时设置为单例
    /// </summary>
    public interface ILoadDataProvideManager
    {
        /// <summary>
        /// Looks up a provider by its order id info; CreateProvide is the call for a fresh one.
        /// </summary>
        ILoadDataProvide GetProvide(TallyOrderIdInfo orderId);

        /// <summary>
        /// 获取一个新provide
        /// </summary>
        ILoadDataProvide CreateProvide(TallyOrderIdInfo orderIdInfo);
    }
}
