/*
 * Review executor configured through calls that supply related order data, an ILoadDataProvide,
 * review options, a carton number and a pick-detail-to-quantity map, plus Init with order review
 * info. Exceute takes no arguments and returns nothing, so it acts on what these calls supplied;
 * the interface does not fix the order of the setter calls.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Outbound.Review;
using System.Collections.Generic;
namespace SCM.WMS7.Service.Outbound.WaveReview
{
    /// <summary>
    /// 接口 订单复核数据提供方法
    /// </summary>
    public interface IWaveReviewProvideFactory
    {
        /// <summary>
        /// 设置订单相关信息
        /// </summary>
        /// <param name="relatedData"></param>
        void SetRelatedData(DTO.Other.ShippingOrderRelatedData relatedData);

        void SetLoadDataProvide(ILoadDataProvide dataProvide);

        /// <summary>
        /// 订单处理选项
        /// </summary>
        /// <param name="reviewOptions"></param>
        void SetOptions(ShippingOrderReviewOptions reviewOptions);

        void Init(DTO.Other.OrderReviewInfo orderReviewInfo);

        void SetProcessData(Dictionary<shipping_pick_detail, decimal> processData);

        void SetCartonNo(string cartonNo);

        void Exceute();
    }
}
