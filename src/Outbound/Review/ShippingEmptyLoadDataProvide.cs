/*
 * Stands in as a loader that has no order behind it. LoadOrder registers the given id in the
 * shared cache and reports success, so the flow goes on to ValidateAndInterceptOrder, which always
 * throws a "does not exist" BusinessException. The query methods return empty collections.
 * GetOrderIdInfo, BuildPackingDetailFilter, MessageCode and ShippingPackingId return null, and the
 * completion checks return false.
 */
namespace SCM.WMS7.Service.Outbound.Review
{
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using SCM.WMS7.Service.Common.Cache;
    using System;
    using System.Collections.Generic;
    using System.Linq.Expressions;
    using SCM.WMS7.DTO.Api.Request;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Tools;

    /// <summary>空置加载器，使用在无实例的情况
    /// </summary>
    public class ShippingEmptyLoadDataProvide : ILoadDataProvide
    {
        /// <summary>
        /// Supplied by the caller rather than resolved from a work context.
        /// </summary>
        private CacheShippingOrderRelatedData relatedData;



        public ShippingEmptyLoadDataProvide(CacheShippingOrderRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        /// <summary>
        /// Forwards the saved OrderId to LoadOrder.
        /// </summary>
        public void Init(OutReviewOrderIdInfo orderIdInfo)
        {
            LoadOrder(orderIdInfo.OrderId);
        }
        /// <summary>
        /// Returns true whatever the id, so rejection happens only in validation.
        /// </summary>
        public bool LoadOrder(string orderId)
        {
            relatedData.Register(orderId);
            return true;
        }
        public string ShippingPackingId => null;

        public void ValidateAndInterceptOrder(bool isCanWeight)
        {
            throw new BusinessException($"单号[{relatedData.OrderId}]不存在");
        }

        public OutReviewOrderIdInfo GetOrderIdInfo()
        {
            return null;
        }

        /// <summary>
        /// Returns a new empty dictionary for any SKU or filter.
        /// </summary>
        public Dictionary<shipping_pick_detail,OrderQty> GetPickDetails(string skuId = null, QueryModel filter = null)
        {
            return new Dictionary<shipping_pick_detail, OrderQty>();
        }

        public List<shipping_packing_detail> GetPackingDetails()
        {
            return new List<shipping_packing_detail>();
        }


        public List<shipping_packing_detail_list> GetPackingDetailList()
        {
            return new List<shipping_packing_detail_list>();
        }

        public void FlagPackingDetail(shipping_packing_detail detail)
        {
            return;
        }

        public Expression<Func<shipping_packing_detail, bool>> BuildPackingDetailFilter()
        {
            return null;
        }

        public Tuple<OutReviewOrderIdInfo, StandardPostEventCode> MessageCode()
        {
            return null;
        }

        /// <summary>
        /// No quantities exist here, so neither completion check can succeed.
        /// </summary>
        public bool IsCompleted(decimal skuPickedQty, decimal skuReviewQty)
        {
            return false;
        }

        public bool IsReviewedCompleted()
        {
            return false;
        }

        public bool IsDeatailAllSealPackingCompleted()
        {
            return false;
        }

        public void IdentifyOrder(string skuId)
        {
            // do nothing
        }
    }
}
