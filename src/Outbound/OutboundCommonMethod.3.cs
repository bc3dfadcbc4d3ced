/*
 * Derives an outbound shipping order's overall status from its detail lines and, for the weighing,
 * loading and hands steps, from its process records, both read through relatedData. Closed and
 * cancelled lines are set aside, and the distinct statuses of the remaining open lines drive the
 * result. A nonzero ExecStep selects one step-specific branch that compares open-line quantities
 * or process states. With ExecStep zero, a single open status is returned largely as is, and mixed
 * statuses collapse to one partial status chosen in a fixed priority order. Any case that matches
 * no rule falls back to OrderStatus.New.
 */
using System;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.Data;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Basedata.Cache;
using SCM.WMS7.Service.Basedata.Data;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundCommonMethod : BaseService
    {
        /// <summary>
        /// 计算作业单状态
        /// </summary>
        /// <param name="ExecStep">执行步骤</param>
        /// <returns></returns>
        public int GetShippingOrderStatusOld(Quantum.Framework.IWmsWorkContext unity, CacheShippingOrderRelatedData relatedData, int ExecStep = 0)
        {
            var details = relatedData.GetDetails();

            // Runs the shared quantity check on the details before any status is derived from
            // them.
            CommonMethod.CheckQty(details);

            // Keeps one entry per distinct status among open lines, excluding Closed and
            // Cancelled, so two lines both Picked count once. The later Count checks rely on this.
            var detailsStatus = details.Where(n => n.ORDER_STATUS_SC != CommonStatus.Closed && n.ORDER_STATUS_SC != CommonStatus.Cancelled).Select(s => s.ORDER_STATUS_SC).Distinct().ToList();

            // When no line is open, the order is Closed only if every line is Closed. For example,
            // one Closed and one Cancelled line is not all Closed, so it falls through to New.
            if (detailsStatus.Count == 0 && details.Count > 0)
            {
                if (details.All(a => a.ORDER_STATUS_SC == CommonStatus.Closed))
                {
                    return CommonStatus.Closed;
                }
            }

            // This also catches an order with no detail lines at all.
            if (detailsStatus.Count == 0)
            {
                return OrderStatus.New;
            }

            // A nonzero ExecStep names the operation step being recorded, and only that step's
            // rule is applied. A step value with no matching case returns New.
            if (ExecStep != 0)
            {
                //获取详情需要重新确认，因为这是关闭或取消单据的符合条件的详情状态，而不是计算的状态
                var filterDetail = details.Where(n => n.ORDER_STATUS_SC != CommonStatus.Closed && n.ORDER_STATUS_SC != CommonStatus.Cancelled).ToList();

                // Totals use only open lines, and a null quantity counts as zero.
                var sumOrderQty = filterDetail.Sum(s => s.ORDER_QTY ?? 0);
                var sumAllocQty = filterDetail.Sum(s => s.ALLOCATED_QTY ?? 0);
                var sumShippedQty = filterDetail.Sum(s => s.SHIPPED_QTY ?? 0);
                var sumReviewedQty = filterDetail.Sum(s => s.REVIEWED_QTY ?? 0);
                var sumPickedQty = filterDetail.Sum(s => s.PICKED_QTY ?? 0);

                switch (ExecStep)
                {
                    case 20://Allocated
                        // Holds when every distinct open status is at or above Allocated.
                        // Otherwise the else branch only checks whether any status has reached
                        // PartAllocated.
                        if ((detailsStatus.Count == 1 && detailsStatus.FirstOrDefault() >= OrderStatus.Allocated) ||
                            (detailsStatus.Where(f => f >= OrderStatus.Allocated).Count() == detailsStatus.Count()))
                        {
                            // The per-line shortfall test runs only if something has been
                            // allocated, picked or shipped in total. With all three totals at
                            // zero, the order reads as Allocated.
                            if (sumAllocQty > 0 || sumPickedQty > 0 || sumShippedQty > 0)
                            {
                                // A line is short when its order quantity exceeds allocated plus
                                // picked plus shipped. For example, order 10, allocated 4, picked
                                // 3, shipped 0 gives 10 > 7, so PartAllocated.
                                if (filterDetail.Any(n => (n.ORDER_QTY ?? 0) > (n.ALLOCATED_QTY ?? 0) + (n.PICKED_QTY ?? 0) + (n.SHIPPED_QTY ?? 0)))
                                {
                                    return OrderStatus.PartAllocated;
                                }
                            }
                            return OrderStatus.Allocated;
                        }
                        else
                        {
                            // The test uses > 0 because FirstOrDefault yields 0 when nothing
                            // matches. If no status qualifies, the switch breaks and the method
                            // returns New.
                            if (detailsStatus.FirstOrDefault(f => f >= OrderStatus.PartAllocated) > 0)
                            {
                                return OrderStatus.PartAllocated;
                            }
                        }
                        break;

                    case 60://Ship
                        if ((detailsStatus.Count == 1 && detailsStatus.FirstOrDefault() >= OrderStatus.Shipped) ||
                            (detailsStatus.Where(f => f >= OrderStatus.Shipped).Count() == detailsStatus.Count()))
                        {
                            // A line still holding allocated or picked quantity, or not fully
                            // shipped, makes the order PartShipped. For example, order 10 with
                            // shipped 10 and allocated 0 and picked 0 stays Shipped.
                            if (filterDetail.Any(n => ((n.ALLOCATED_QTY ?? 0) > 0 || (n.PICKED_QTY ?? 0) > 0 || (n.ORDER_QTY ?? 0) > (n.SHIPPED_QTY ?? 0))))
                            {
                                return OrderStatus.PartShipped;
                            }
                            return OrderStatus.Shipped;
                        }
                        else
                        {
                            if (detailsStatus.FirstOrDefault(f => f >= OrderStatus.PartShipped) > 0)
                            {
                                return OrderStatus.PartShipped;
                            }
                        }
                        break;
                    case 90://Weight90
                        // This step reads process records rather than detail quantities. Each
                        // step's record is the first one found.
                        var processList = relatedData.GetAllProcess();
                        var weight = processList.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Weight);
                        var review = processList.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Review);
                        // Weighing counts only when both records exist and review is complete. A
                        // weight record in any state other than Complete or Processing breaks to
                        // New.
                        if (weight != null && review != null && review.PROCESS_STATUS == ProcessStatus.Complete)
                        {
                            if (weight.PROCESS_STATUS == ProcessStatus.Complete)
                            {
                                return OrderStatus.Weighted;
                            }
                            else if (weight.PROCESS_STATUS == ProcessStatus.Processing)
                            {
                                return OrderStatus.PartWeighted;
                            }
                        }
                        break;
                    case 100://Loading100
                        // Complete maps to OrderLoading and Processing to PartOrderLoading. A
                        // missing record or any other state gives New.
                        var loading = relatedData.GetAllProcess().FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Loading);
                        if (loading != null)
                        {
                            if (loading.PROCESS_STATUS == ProcessStatus.Complete)
                            {
                                return OrderStatus.OrderLoading;
                            }
                            else if (loading.PROCESS_STATUS == ProcessStatus.Processing)
                            {
                                return OrderStatus.PartOrderLoading;
                            }
                        }
                        break;
                    case 50://Hands50
                        // The hands step uses the same Complete/Processing mapping as loading,
                        // based on its own process record.
                        var hands = relatedData.GetAllProcess().FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Hands);
                        if (hands != null)
                        {
                            if (hands.PROCESS_STATUS == ProcessStatus.Complete)
                            {
                                return OrderStatus.Hands;
                            }
                            else if (hands.PROCESS_STATUS == ProcessStatus.Processing)
                            {
                                return OrderStatus.PartHands;
                            }
                        }
                        break;
                    case 40://Review40
                        if ((detailsStatus.Count == 1 && detailsStatus.FirstOrDefault() >= OrderStatus.Reviewed) ||
                            detailsStatus.Where(f => f >= OrderStatus.Reviewed).Count() == detailsStatus.Count())
                        {
                            // A line is partly reviewed if its reviewed quantity is below its
                            // order quantity, or below allocated plus picked plus shipped. For
                            // example, reviewed 10 with allocated 5 and picked 6 gives 10 < 11, so
                            // PartReviewed.
                            if (filterDetail.Any(n => (n.ORDER_QTY ?? 0) > (n.REVIEWED_QTY ?? 0) || (n.REVIEWED_QTY ?? 0) < (n.ALLOCATED_QTY ?? 0) + (n.PICKED_QTY ?? 0) + (n.SHIPPED_QTY ?? 0)))
                            {
                                return OrderStatus.PartReviewed;
                            }
                            return OrderStatus.Reviewed;
                        }
                        else
                        {
                            if (detailsStatus.FirstOrDefault(f => f >= OrderStatus.PartReviewed) > 0)
                            {
                                return OrderStatus.PartReviewed;
                            }
                        }
                        break;
                    case 30://Pick30
                        if ((detailsStatus.Count == 1 && detailsStatus.FirstOrDefault() >= OrderStatus.Picked) ||
                            (detailsStatus.Where(f => f >= OrderStatus.Picked).Count() == detailsStatus.Count()))
                        {
                            // Any remaining allocated quantity, or an order quantity above picked
                            // plus shipped, keeps the order PartPicked. For example, order 8 with
                            // picked 5 and shipped 3 and allocated 0 is Picked.
                            if (filterDetail.Any(n => (n.ALLOCATED_QTY ?? 0) > 0 || (n.ORDER_QTY ?? 0) > (n.PICKED_QTY ?? 0) + (n.SHIPPED_QTY ?? 0)))
                            {
                                return OrderStatus.PartPicked;
                            }
                            return OrderStatus.Picked;
                        }
                        else
                        {
                            if (detailsStatus.FirstOrDefault(f => f >= OrderStatus.PartPicked) > 0)
                            {
                                return OrderStatus.PartPicked;
                            }
                        }
                        break;
                    default:
                        return OrderStatus.New;
                };

                // Reached when a case breaks without returning.
                return OrderStatus.New;
            }

            // With no step given and only one distinct open status, that status is the order
            // status, whatever its value.
            if (detailsStatus.Count == 1)
            {
                // Reviewed is the one single status that can be raised further, to Weighted or
                // PartWeighted, based on the weight and review process records.
                if (detailsStatus.FirstOrDefault() == OrderStatus.Reviewed)
                {
                    var process = relatedData.GetAllProcess();
                    var weight = process.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Weight);//重量复核 Weight90
                    var review = process.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Review);//Review40
                    // Weighing applies here only once review is complete. The ExecStep 90
                    // branch uses the same rule.
                    if (weight != null && review != null && review.PROCESS_STATUS == ProcessStatus.Complete)
                    {
                        if (weight.PROCESS_STATUS == ProcessStatus.Complete)
                        {
                            return OrderStatus.Weighted;
                        }
                        else if (weight.PROCESS_STATUS == ProcessStatus.Processing)
                        {
                            return OrderStatus.PartWeighted;
                        }
                    }
                }

                // Also reached when the Reviewed order does not qualify for weighing, in which
                // case Reviewed itself is returned.
                return detailsStatus.FirstOrDefault();
            }
            else
            {
                // Mixed open statuses are tested in a fixed priority: Shipped, loading, hands,
                // weighing, review, shipping container, picking, then allocation. The first status
                // present, full or partial, returns that stage's partial status. For example,
                // {Picked, Shipped} gives PartShipped. The order is set by the code, not by the
                // numeric values.
                if (detailsStatus.FirstOrDefault(f => f == OrderStatus.Shipped) > 0)
                {
                    return OrderStatus.PartShipped;
                }
                else if (detailsStatus.FirstOrDefault(f => f == OrderStatus.PartShipped) > 0)
                {
                    return OrderStatus.PartShipped;
                }
                if (detailsStatus.FirstOrDefault(f => f == OrderStatus.OrderLoading) > 0)//Loading100
                {
                    return OrderStatus.PartOrderLoading;
                }
                else if (detailsStatus.FirstOrDefault(f => f == OrderStatus.PartOrderLoading) > 0)//Loading100
                {
                    return OrderStatus.PartOrderLoading;
                }
                if (detailsStatus.FirstOrDefault(f => f == OrderStatus.Hands) > 0)//Hands50
                {
                    return OrderStatus.PartHands;
                }
                else if (detailsStatus.FirstOrDefault(f => f == OrderStatus.PartHands) > 0)//Hands50
                {
                    return OrderStatus.PartHands;
                }
                if (detailsStatus.FirstOrDefault(f => f == OrderStatus.Weighted) > 0)//Weight90
                {
                    return OrderStatus.PartWeighted;
                }
                else if (detailsStatus.FirstOrDefault(f => f == OrderStatus.PartWeighted) > 0)//Weight90
                {
                    return OrderStatus.PartWeighted;
                }
                else if (detailsStatus.FirstOrDefault(f => f == OrderStatus.Reviewed) > 0)//Review40
                {
                    return OrderStatus.PartReviewed;
                }
                else if (detailsStatus.FirstOrDefault(f => f == OrderStatus.PartReviewed) > 0)//Review40
                {
                    return OrderStatus.PartReviewed;
                }
                if (detailsStatus.FirstOrDefault(f => f == OrderStatus.ShippingContainer) > 0)//PackContainer80
                {
                    return OrderStatus.PartShippingContainer;
                }
                else if (detailsStatus.FirstOrDefault(f => f == OrderStatus.PartShippingContainer) > 0)//PackContainer80
                {
                    return OrderStatus.PartShippingContainer;
                }
                if (detailsStatus.FirstOrDefault(f => f == OrderStatus.Picked) > 0)//Pick30
                {
                    return OrderStatus.PartPicked;
                }
                else if (detailsStatus.FirstOrDefault(f => f == OrderStatus.PartPicked) > 0)//Pick30
                {
                    return OrderStatus.PartPicked;
                }

                // Allocation is tested last. A status code of 0 or below could never pass these >
                // 0 presence checks.
                if (detailsStatus.FirstOrDefault(f => f == OrderStatus.Allocated) > 0)
                {
                    return OrderStatus.PartAllocated;
                }
                else if (detailsStatus.FirstOrDefault(f => f == OrderStatus.PartAllocated) > 0)
                {
                    return OrderStatus.PartAllocated;
                }
            }

            // Reached when a mixed set contains none of the listed statuses, for example only
            // New-level lines alongside unlisted statuses.
            return OrderStatus.New;
        }
    }
}
