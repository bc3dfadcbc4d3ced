/*
 * Declares how review data providers are obtained: looked up by order id, or created directly from
 * an OutReviewOrderIdInfo.
 */
using SCM.WMS7.DTO.Api.Request;

namespace SCM.WMS7.Service.Outbound.Review
{
    public interface ILoadDataProvideManager
    {
        /// <summary>
        /// 获取发货单提供器
        /// </summary>
        ILoadDataProvide GetProvide(string orderId);

        /// <summary>
        /// 直接创建发货单提供器
        /// </summary>
        ILoadDataProvide CreateProvide(OutReviewOrderIdInfo orderIdInfo);
    }
}
