/*
 * Computes review progress figures for shipping orders. GetReivewOrderSummaryInfo returns total,
 * reviewed and unreviewed quantities for one order, taken either from its pick-detail rows or from
 * the totals the caller passes in. GetDayInfo counts the orders created today by status, using the
 * date filter that GetTodaySearchParameters builds. It counts only orders whose shipping process
 * row has IS_ORDER_REVIEW set to "Y", and it loads every matching order into memory before
 * counting.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {
        public ReivewSummaryInfo GetReivewOrderSummaryInfo(string shippingOrderId, decimal totalPickedQty, decimal totalReviewedQty)
        {
            var context = _unity.Resolve<CrudRepositoryBase>();
            ReivewSummaryInfo summary = null;
            // Pick-detail sums are used only when a picked line has a replacement ratio that is
            // not null, 0 or 1. Otherwise the caller's totals are used as given: for example,
            // picked 10 and reviewed 4 give 6 unreviewed.
            if (context.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.PICKED_QTY > 0 && (n.REPLACE_RATIO_QTY != null && n.REPLACE_RATIO_QTY != 0 && n.REPLACE_RATIO_QTY != 1)).Any())
            {
                // Grouping by the single order id yields at most one row. When there is none,
                // FirstOrDefault returns null and both quantities fall back to zero.
                var items = context.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.PICKED_QTY > 0)
                    .GroupBy(n => n.SHIPPING_ORDER_ID).Select(n => new { PICKED_QTY = n.Sum(m => m.PICKED_QTY), REVIEWED_QTY = n.Sum(m => m.REVIEWED_QTY) }).FirstOrDefault();
                summary = new ReivewSummaryInfo()
                {
                    TotalReviewQty = items?.PICKED_QTY ?? 0,
                    ReviewedQty = items?.REVIEWED_QTY ?? 0,
                };
            }
            else
            {
                summary = new ReivewSummaryInfo() { TotalReviewQty = totalPickedQty, ReviewedQty = totalReviewedQty };
            }
            // The difference is not clamped, so a reviewed quantity larger than the total gives a
            // negative value.
            summary.UnReviewQty = summary.TotalReviewQty - summary.ReviewedQty;
            return summary;
        }


        private SumModel GetDayInfo()
        {
            SumModel sum = new SumModel();
            var searchParam = this.GetTodaySearchParameters();
            var orders = _repo.GetQueryableByQuery<shipping_order>(q => true).Where(searchParam.QueryModel).ToList();
            var shippingOrderIds = orders.Select(s => s.SHIPPING_ORDER_ID).ToList();
            var search1 = new SearchParameters();
            search1.QueryModel.Items.Add(new ConditionItem() { Field = nameof(shipping_process.ORDER_ID), Method = QueryMethod.InArray, Value = shippingOrderIds.ToArray() });
            var processOrders = _repo.GetQueryableByQuery<shipping_process>(q => true).Where(search1.QueryModel).ToList();
            // Only ids whose process row is flagged "Y" are kept, so an order with no process row
            // drops out of every count below.
            shippingOrderIds = processOrders.Where(w => w.IS_ORDER_REVIEW == "Y").Select(s => s.ORDER_ID).ToList();
            orders = orders.Where(q => shippingOrderIds.Contains(q.SHIPPING_ORDER_ID)).ToList();
            sum.TotalOrderQty = orders.Count();
            // The status counts leave out cancelled orders, while CancelQty and DiseaseQty count
            // all of today's review orders.
            sum.UnAllocateQty = orders.Where(q => (q.ORDER_STATUS_SC == CommonStatus.New || q.ORDER_STATUS_SC == OrderStatus.PartAllocated) && q.IS_CANCEL != "Y").Count();
            sum.UnPickedQty = orders.Where(q => (q.ORDER_STATUS_SC == OrderStatus.Allocated || q.ORDER_STATUS_SC == OrderStatus.PartPicked) && q.IS_CANCEL != "Y").Count();
            sum.UnReviewQty = orders.Where(q => (q.ORDER_STATUS_SC == OrderStatus.Picked || q.ORDER_STATUS_SC == OrderStatus.PartReviewed) && q.IS_CANCEL != "Y").Count();
            // This relies on the ordering of status values: it counts every status at or beyond
            // Reviewed, provided the order has a positive reviewed total.
            sum.ReviewQty = orders.Where(q => q.ORDER_STATUS_SC >= OrderStatus.Reviewed && q.TOTAL_REVIEWED_QTY > 0 && q.IS_CANCEL != "Y").Count();
            sum.CancelQty = orders.Where(q => q.IS_CANCEL == "Y").Count();
            sum.DiseaseQty = orders.Where(q => !string.IsNullOrEmpty(q.DISEASE_TYPE_SC)).Count();
            return sum;
        }

        private SearchParameters GetTodaySearchParameters()
        {
            // The page size is set here, but GetDayInfo applies only the QueryModel conditions.
            SearchParameters searchParam = new SearchParameters() { PageInfo = { PageSize = 99999 } };
            // Both bounds come from today's local date string and are matched inclusively on
            // CREATED_DATE.
            DateTime startDate = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 00:00:00");
            DateTime endDate = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 23:59:59");
            searchParam.QueryModel.Items.Add(new ConditionItem() { Field = "CREATED_DATE", Method = QueryMethod.LessThanOrEqual, Value = endDate });
            searchParam.QueryModel.Items.Add(new ConditionItem() { Field = "CREATED_DATE", Method = QueryMethod.GreaterThanOrEqual, Value = startDate });
            return searchParam;
        }
    }
}
