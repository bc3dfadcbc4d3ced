/*
 * Declares a put-away data provider: Init takes order-id info, LoadOrder reports a bool per order
 * id, and GetOrderIdInfo returns the info.
 */
using SCM.WMS7.DTO.Api.Request;

namespace SCM.WMS7.Service.Inbound.Putaway
{
    public interface ILoadDataProvide
    {
        void Init(PutawayOrderIdInfo orderIdInfo);
        bool LoadOrder(string orderId);
        void ValidateAndInterceptOrder();
        PutawayOrderIdInfo GetOrderIdInfo();
    }
}
