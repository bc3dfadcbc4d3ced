/*
 * Order loader set up by Init with a PutawayOrderIdInfo. LoadOrder returns a bool for an order id,
 * ValidateAndInterceptOrder takes nothing, and GetOrderIdInfo returns the id info.
 */
using SCM.WMS7.DTO.Api.Request;

namespace SCM.WMS7.Service.Inbound.Putaway
{
    /// <summary>
    /// 单据获取提供者
    /// 很多属性依赖于OrderIdInfo，此类应为单例
    /// </summary>
    public interface ILoadDataProvide
    {
        void Init(PutawayOrderIdInfo orderIdInfo);

        bool LoadOrder(string orderId);

        void ValidateAndInterceptOrder();

        PutawayOrderIdInfo GetOrderIdInfo();
    }
}
