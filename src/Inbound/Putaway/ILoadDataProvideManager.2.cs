/*
 * Hands out ILoadDataProvide instances for putaway. GetProvide and CreateProvide are both keyed by
 * a PutawayOrderIdInfo and return the provider type.
 */
using SCM.WMS7.DTO.Api.Request;

namespace SCM.WMS7.Service.Inbound.Putaway
{
    /// <summary>
    /// ILoadProvider管理者，过程存储
    /// 统一获取ILoadProvider
    /// 多个ILoadProvider应有不同的OrderIdInfo但同一过程类型
    /// 不知道，暂时设置为单例
    /// </summary>
    public interface ILoadDataProvideManager
    {
        ILoadDataProvide GetProvide(PutawayOrderIdInfo orderId);

        ILoadDataProvide CreateProvide(PutawayOrderIdInfo orderIdInfo);
    }
}
