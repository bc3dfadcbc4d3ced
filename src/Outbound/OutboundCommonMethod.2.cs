/*
 * Derives a shipping order's header status from its detail lines' statuses and quantities and, for
 * the weighing, handing-over and loading steps, from the order's process-list rows. Details come
 * from the caller or from a fresh query whose rows are reloaded, and closed or cancelled lines are
 * dropped before statuses are compared. With a nonzero ExecStep only that step is judged, giving
 * its full or partial status or else New. With step 0 a single remaining status is returned almost
 * as-is, and mixed statuses go through a fixed priority ladder that reports the partial form of
 * the furthest stage present.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundCommonMethod : BaseService
    {
        /// <summary>
        /// 根据出库单明细计算出对应的状态
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="shippingOrderDetailList"></param>
        /// <param name="ExecStep">本次操作步骤，用于计算当前单据从当前步骤开始应该更新成什么状态 0-本次执行步骤为获取状态的步骤20-分配30-拣货40-复核50-交出60-发运90-称重100-装车</param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public int GetShippingOrderStatusOld(string shippingorderid, IWmsWorkContext unity, List<shipping_order_detail> shippingOrderDetailList = null, int ExecStep = 0)
        {
            var _shippingOrderDetailCrud = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var _shippingProcessListCrud = unity.Resolve<CrudRepository<shipping_process_list>>();

            var shippingOrderDetailData = new List<shipping_order_detail>();
            // A caller-supplied list is used as given, without reloading, so the in-memory
            // quantities and statuses of those objects decide the result even where they differ
            // from what is stored.
            if (shippingOrderDetailList != null)
            {
                shippingOrderDetailData = shippingOrderDetailList;
            }
            else
            {
                shippingOrderDetailData = _shippingOrderDetailCrud.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid);
                //防数据缓存处理！
                shippingOrderDetailData.ForEach(f => _shippingOrderDetailCrud.Reload(f));

            }
            // CheckQty runs on the whole detail set, closed and cancelled lines included, before
            // any status is derived.
            CommonMethod.CheckQty(shippingOrderDetailData);

            // Closed and Cancelled lines are excluded and Distinct collapses repeats, so lines at
            // Picked, Picked and Closed give a list holding only Picked.
            List<int> getStatuslist = shippingOrderDetailData.Where(n => n.ORDER_STATUS_SC != CommonStatus.Closed && n.ORDER_STATUS_SC != CommonStatus.Cancelled).Select(s => s.ORDER_STATUS_SC).Distinct().ToList();

            // Closed is returned only when every line is Closed; a mix of Closed and Cancelled
            // lines, or all Cancelled, skips this and gets New from the next check.
            if (getStatuslist.Count == 0 && shippingOrderDetailData.Count > 0)
            {
                //如果由分配等操作获取的订单状态数量为0，并且订单明细的状态都是关闭，则新建订单的状态直接变为关闭状态
                if (shippingOrderDetailData.All(a => a.ORDER_STATUS_SC == CommonStatus.Closed))
                {
                    return CommonStatus.Closed;
                }
            }
            // Also reached when the order has no detail lines at all, so such an order reads as
            // New.
            if (getStatuslist.Count == 0)
            {
                return OrderStatus.New;
            }
            if (ExecStep != 0)
            {

                // The quantity rules below look only at active lines, so a closed line with
                // unfilled quantity cannot make the order partial.
                var shippingOrderDetailDataList = shippingOrderDetailData.Where(n => n.ORDER_STATUS_SC != CommonStatus.Closed && n.ORDER_STATUS_SC != CommonStatus.Cancelled).ToList();
                decimal decommit = shippingOrderDetailDataList.Sum(s => s.ORDER_QTY.GetValueOrDefault());
                decimal deallocateq = shippingOrderDetailDataList.Sum(s => s.ALLOCATED_QTY.GetValueOrDefault());
                decimal deshipq = shippingOrderDetailDataList.Sum(s => s.SHIPPED_QTY.GetValueOrDefault());
                decimal dereview = shippingOrderDetailDataList.Sum(s => s.REVIEWED_QTY.GetValueOrDefault());
                decimal depickq = shippingOrderDetailDataList.Sum(s => s.PICKED_QTY.GetValueOrDefault());

                switch (ExecStep)
                {
                    case 20://计算状态 条件步骤20 (实际分配）
                        // The gate requires every active status to be at or past Allocated; the
                        // single-status clause is one case of the second clause. Quantities then
                        // decide full versus partial: with order lines of 10 and 5 and allocations
                        // of 10 and 3, line two has 5 > 3 + 0 + 0, so the result is PartAllocated.
                        if ((getStatuslist.Count == 1 && getStatuslist.FirstOrDefault() >= OrderStatus.Allocated) || getStatuslist.Where(f => f >= OrderStatus.Allocated).Count() == getStatuslist.Count())
                        {
                            // Allocation is judged partial only once some quantity has moved; with
                            // allocated, picked and shipped totals all zero the order reports
                            // Allocated.
                            if (deallocateq > 0 || depickq > 0 || deshipq > 0)
                            {
                                if (shippingOrderDetailDataList.Any(n => n.ORDER_QTY.GetValueOrDefault() > n.ALLOCATED_QTY.GetValueOrDefault() + n.PICKED_QTY.GetValueOrDefault() + n.SHIPPED_QTY.GetValueOrDefault()))
                                {
                                    return OrderStatus.PartAllocated;
                                }
                            }
                            return OrderStatus.Allocated;
                        }
                        else if (getStatuslist.FirstOrDefault(f => f >= OrderStatus.PartAllocated) > 0)
                        {
                            return OrderStatus.PartAllocated;
                        }
                        // Each break in this switch falls through to the New return after it.
                        break;
                    case 60://计算状态 条件步骤60(实际发运）
                        if ((getStatuslist.Count == 1 && getStatuslist.FirstOrDefault() >= OrderStatus.Shipped) || getStatuslist.Where(f => f >= OrderStatus.Shipped).Count() == getStatuslist.Count())
                        {
                            // Shipping is full only if no line still holds allocated or picked
                            // quantity and every line's shipped quantity reaches its ordered
                            // quantity.
                            if (shippingOrderDetailDataList.Any(n => n.ALLOCATED_QTY.GetValueOrDefault() > 0 || n.PICKED_QTY.GetValueOrDefault() > 0 || n.ORDER_QTY.GetValueOrDefault() > n.SHIPPED_QTY.GetValueOrDefault()))
                            {
                                return OrderStatus.PartShipped;
                            }
                            return OrderStatus.Shipped;
                        }
                        else if (getStatuslist.FirstOrDefault(f => f >= OrderStatus.PartShipped) > 0)
                        {
                            return OrderStatus.PartShipped;
                        }
                        break;
                    case 90: //计算状态 条件步骤90(称重）
                        // Process rows are looked up by order id, and only the first row found for
                        // each step is considered.
                        List<shipping_process_list> lists = _shippingProcessListCrud.GetByQuery(q => q.ORDER_ID == shippingorderid).ToList();
                        var weightdata = lists.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Weight);
                        var reviewdata = lists.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Review);
                        // As in the no-step path further down, this branch only reports weighing
                        // once the review process is complete; otherwise it
                        // falls through to New.
                        if (weightdata != null && reviewdata != null && reviewdata.PROCESS_STATUS == ProcessStatus.Complete)
                        {
                            if (weightdata.PROCESS_STATUS == ProcessStatus.Complete)
                            {
                                return OrderStatus.Weighted;
                            }
                            else if (weightdata.PROCESS_STATUS == ProcessStatus.Processing)
                            {
                                return OrderStatus.PartWeighted;
                            }
                        }
                        break;
                    case 100: //计算状态 条件步骤100(实际装车）
                        // Loading is judged only from its process row, not from detail statuses;
                        // no row, or a status other than Complete or Processing, ends in New.
                        shipping_process_list loaddata = _shippingProcessListCrud.GetByQuery(q => q.ORDER_ID == shippingorderid).ToList().FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Loading);
                        if (loaddata != null)
                        {
                            if (loaddata.PROCESS_STATUS == ProcessStatus.Complete)
                            {
                                return OrderStatus.OrderLoading;
                            }
                            else if (loaddata.PROCESS_STATUS == ProcessStatus.Processing)
                            {
                                return OrderStatus.PartOrderLoading;
                            }
                        }
                        break;
                    case 50: //计算状态 条件步骤50(实际交出）
                        // Handing over follows the same rule as loading, using the Hands step row.
                        shipping_process_list handdata = _shippingProcessListCrud.GetByQuery(q => q.ORDER_ID == shippingorderid).ToList().FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Hands);
                        if (handdata != null)
                        {
                            if (handdata.PROCESS_STATUS == ProcessStatus.Complete)
                            {
                                return OrderStatus.Hands;
                            }
                            else if (handdata.PROCESS_STATUS == ProcessStatus.Processing)
                            {
                                return OrderStatus.PartHands;
                            }
                        }
                        break;
                    case 40: //计算状态 条件步骤40(实际复核）
                        if ((getStatuslist.Count == 1 && getStatuslist.FirstOrDefault() >= OrderStatus.Reviewed) || getStatuslist.Where(f => f >= OrderStatus.Reviewed).Count() == getStatuslist.Count())
                        {
                            // Review is partial if a line's reviewed quantity is under its ordered
                            // quantity or under its allocated, picked and shipped total; ordered
                            // 10, reviewed 8, picked 10 gives PartReviewed.
                            if (shippingOrderDetailDataList.Any(n => n.ORDER_QTY.GetValueOrDefault() > n.REVIEWED_QTY.GetValueOrDefault() || n.REVIEWED_QTY.GetValueOrDefault() < n.ALLOCATED_QTY.GetValueOrDefault() + n.PICKED_QTY.GetValueOrDefault() + n.SHIPPED_QTY.GetValueOrDefault()))
                            {
                                return OrderStatus.PartReviewed;
                            }
                            return OrderStatus.Reviewed;
                        }
                        else if (getStatuslist.FirstOrDefault(f => f >= OrderStatus.PartReviewed) > 0)
                        {
                            return OrderStatus.PartReviewed;
                        }

                        break;
                    case 30: //计算状态 条件步骤30(实际拣货）
                        if ((getStatuslist.Count == 1 && getStatuslist.FirstOrDefault() >= OrderStatus.Picked) || getStatuslist.Where(f => f >= OrderStatus.Picked).Count() == getStatuslist.Count())
                        {
                            // Picking is partial while any line still holds allocated quantity or
                            // its picked plus shipped quantity is below the ordered quantity;
                            // ordered 10, picked 6, shipped 4, allocated 0 gives Picked.
                            if (shippingOrderDetailDataList.Any(n => n.ALLOCATED_QTY.GetValueOrDefault() > 0 || n.ORDER_QTY.GetValueOrDefault() > n.PICKED_QTY.GetValueOrDefault() + n.SHIPPED_QTY.GetValueOrDefault()))
                            {
                                return OrderStatus.PartPicked;
                            }
                            return OrderStatus.Picked;
                        }
                        else if (getStatuslist.FirstOrDefault(f => f >= OrderStatus.PartPicked) > 0)
                        {
                            return OrderStatus.PartPicked;
                        }
                        break;
                    default:
                        // Nonzero step values without a case here yield New.
                        return OrderStatus.New;
                }

                return OrderStatus.New;
            }

            // Without a step, one shared active status becomes the order status, except that
            // Reviewed can be raised by the weighing process.
            if (getStatuslist.Count == 1)
            {
                //如果明细只有一种状态且为已复核，那么根据称重流程更新订单状态
                if (getStatuslist.FirstOrDefault() == OrderStatus.Reviewed)
                {
                    List<shipping_process_list> lists = _shippingProcessListCrud.GetByQuery(q => q.ORDER_ID == shippingorderid).ToList();
                    var weightdata = lists.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Weight);
                    var reviewdata = lists.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Review);

                    // Weighing counts only when a weight row exists and the review row is
                    // Complete, matching the step 90 branch.
                    if (weightdata != null && reviewdata != null && reviewdata.PROCESS_STATUS == ProcessStatus.Complete)
                    {
                        if (weightdata.PROCESS_STATUS == ProcessStatus.Complete)
                        {
                            return OrderStatus.Weighted;
                        }
                        else if (weightdata.PROCESS_STATUS == ProcessStatus.Processing)
                        {
                            return OrderStatus.PartWeighted;
                        }
                    }
                }
                // Returns the single status unchanged, including Reviewed when the weighing check
                // above did not return.
                return getStatuslist.FirstOrDefault();
            }

            //如果下属明细状态有【发运】，则返回部分发运状态
            if (getStatuslist.FirstOrDefault(f => f == OrderStatus.Shipped) > 0)
            {
                // The first of an ordered ladder for mixed statuses, in which the first hit wins,
                // so the furthest stage present sets the result: Allocated with Picked gives
                // PartPicked, and Reviewed with Shipped gives PartShipped.
                return OrderStatus.PartShipped;
            }
            //如果下属明细状态有【部分发运】，则返回部分发运状态
            if (getStatuslist.FirstOrDefault(f => f == OrderStatus.PartShipped) > 0)
            {
                return OrderStatus.PartShipped;
            }

            //如果下属明细状态有【装车】，则返回部分装车状态
            if (getStatuslist.FirstOrDefault(f => f == OrderStatus.OrderLoading) > 0)
            {
                // Loading is checked after shipping, so a mix holding both Shipped and
                // OrderLoading still reports PartShipped.
                return OrderStatus.PartOrderLoading;
            }
            //如果下属明细状态有【部分装车】，则返回部分装车状态
            if (getStatuslist.FirstOrDefault(f => f == OrderStatus.PartOrderLoading) > 0)
            {
                return OrderStatus.PartOrderLoading;
            }

            //如果下属明细状态有【交出】，则返回部分交出状态
            if (getStatuslist.FirstOrDefault(f => f == OrderStatus.Hands) > 0)
            {
                return OrderStatus.PartHands;
            }
            //如果下属明细状态有【部分交出】，则返回部分交出状态
            if (getStatuslist.FirstOrDefault(f => f == OrderStatus.PartHands) > 0)
            {
                return OrderStatus.PartHands;
            }
            //如果下属明细状态有【称重】，则返回部分称重状态
            if (getStatuslist.FirstOrDefault(f => f == OrderStatus.Weighted) > 0)
            {
                // Weighing ranks below handing over here, so Hands with Weighted gives PartHands.
                return OrderStatus.PartWeighted;
            }
            //如果下属明细状态有【部分称重】，则返回部分称重状态
            if (getStatuslist.FirstOrDefault(f => f == OrderStatus.PartWeighted) > 0)
            {
                return OrderStatus.PartWeighted;
            }

            // Review checks come before container and picking checks, so Reviewed with
            // ShippingContainer gives PartReviewed.
            if (getStatuslist.FirstOrDefault(f => f == OrderStatus.Reviewed) > 0)
            {
                return OrderStatus.PartReviewed;
            }
            if (getStatuslist.FirstOrDefault(f => f == OrderStatus.PartReviewed) > 0)
            {
                return OrderStatus.PartReviewed;
            }
            // ShippingContainer has no step case above and is judged only in this ladder.
            if (getStatuslist.FirstOrDefault(f => f == OrderStatus.ShippingContainer) > 0)
            {
                return OrderStatus.PartShippingContainer;
            }
            if (getStatuslist.FirstOrDefault(f => f == OrderStatus.PartShippingContainer) > 0)
            {
                return OrderStatus.PartShippingContainer;
            }

            if (getStatuslist.FirstOrDefault(f => f == OrderStatus.Picked) > 0)
            {
                return OrderStatus.PartPicked;
            }
            if (getStatuslist.FirstOrDefault(f => f == OrderStatus.PartPicked) > 0)
            {
                return OrderStatus.PartPicked;
            }
            // Allocation is the lowest ranked stage, reached only when no later stage is present
            // among the mixed statuses.
            if (getStatuslist.FirstOrDefault(f => f == OrderStatus.Allocated) > 0)
            {
                return OrderStatus.PartAllocated;
            }
            if (getStatuslist.FirstOrDefault(f => f == OrderStatus.PartAllocated) > 0)
            {
                return OrderStatus.PartAllocated;
            }
            // Reached when none of the mixed statuses is named in the checks above.
            return OrderStatus.New;
        }
    }
}
