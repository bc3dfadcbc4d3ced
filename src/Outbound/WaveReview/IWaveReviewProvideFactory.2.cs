/*
 * Declares the wave review executor. Setters supply related order data, a load-data provider,
 * review options, pick-detail quantities and a carton number. Init takes the review info, and
 * Exceute runs the review.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Review;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.WaveReview
{
    //波次复核数据提供
    public interface IWaveReviewProvideFactory
    {
        void SetRelatedData(ShippingOrderRelatedData relatedData);
        void SetLoadDataProvide(ILoadDataProvide dataProvide);
        void SetOptions(ShippingOrderReviewOptions reviewOptions);
        void Init(OrderReviewInfo orderReviewInfo);

        void SetProcessData(Dictionary<shipping_pick_detail, decimal> processData);

        void SetCartonNo(string cartonNo);

        /// <summary>
        /// 执行
        /// </summary>
        void Exceute();
    }
}
