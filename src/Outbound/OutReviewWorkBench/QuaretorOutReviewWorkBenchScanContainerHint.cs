/*
 * Container scan hint that falls back to the shipping order hint once no other container of the
 * order is left to review. For a scan of type Num, it lists the order's other containers. If none
 * of them is in an unreviewed status, it returns the parent's attachment printing message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Quantum.Framework;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Outbound.OutReviewWorkBench
{
    /// <summary>
    /// QUARETOR 出库复核台：扫描容器，提示
    /// 订单其余容器均已复核时，按呼出单提示
    /// </summary>
    public class QuaretorOutReviewWorkBenchScanContainerHint : QuaretorOutReviewWorkBenchScanShippingOrderHint
    {
        public QuaretorOutReviewWorkBenchScanContainerHint(IWmsWorkContext unity) : base(unity)
        {

        }

        protected override HintType type => HintType.Err;

        public override string HintMsg()
        {
            if (data.Type != OutReviewOrderIdType.Num)
            {
                return null;
            }
            
            // The scanned ID (data.OrderId) is excluded so only the order's other containers are
            // checked; with no other containers the list is empty, IsUnReviewed returns false and
            // the hint is shown.
            var shippingContainerIds = repo.GetQueryableByQuery<shipping_container_detail>(
                a => a.SHIPPING_ORDER_ID == data.ShippingOrderId && a.SHIPPING_CONTAINER_ID != data.OrderId,false)
                .Select(s=>s.SHIPPING_CONTAINER_ID).Distinct().ToList();
            
            if (IsUnReviewed(shippingContainerIds))
            {
                return null;
            }

            // The parent only answers for Str scans, so the type is switched first; this also
            // changes the data object the caller passed to Init.
            data.Type = OutReviewOrderIdType.Str;
            return base.HintMsg();
        }

        /// <summary>
        /// 待复核、配货中、已配货、部分复核
        /// </summary>
        public int?[] UnReviewedStatus => new int?[]
        {
            ShippingContainerStatus.New,
            ShippingContainerStatus.PartPick,
            ShippingContainerStatus.Pick,
            ShippingContainerStatus.PartReview
        };

        public bool IsUnReviewed(List<string> shippingContainerIds)
        {
            var unreviewedStatus = new int?[]
            {
                ShippingContainerStatus.New,
                ShippingContainerStatus.PartPick,
                ShippingContainerStatus.Pick,
                ShippingContainerStatus.PartReview
            };
            return repo.GetQueryableByQuery<shipping_container>(
                n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID) && unreviewedStatus.Contains(n.STATUS),false).Any();
        }
    }
}
