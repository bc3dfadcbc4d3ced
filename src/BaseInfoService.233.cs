/*
 * Builds a per-container summary of shipping container review quantities. It fetches detail rows
 * through SearchShippingContainerReview with the same filters, groups them by customer and
 * container, and sums the picked, reviewed, unreviewed, whole-case and mixed-case quantities into
 * one row per group.
 */
using Quantum.Framework.Core.BaseClass.Result;
using Quantum.Framework.Core.Dependency;
using Quantum.Framework.MultiLanguage.Lib;
using SCM.Contract.RoleManage;
using SCM.Message.Enum;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.BaseInfo;
using SCM.WMS7.DTO.Location;
using SCM.WMS7.DTO.SKU;
using SCM.WMS7.Model;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.IBaseInfoService, SCM.WMS7.Service.IService.IInternalBaseInfoService
    {
        public List<ShippingContainerReviewDTO> SearchShippingContainerReviewSummary(string customerId, string skuId, bool isShowReview, bool isShowUnReview, string shippingContainerId, List<string> shippingContainerStatus)
        {
            List<ShippingContainerReviewDTO> infos = this.SearchShippingContainerReview(customerId, skuId, isShowReview, isShowUnReview, shippingContainerId, shippingContainerStatus, null);
            List<ShippingContainerReviewDTO> result = new List<ShippingContainerReviewDTO>();
            // The anonymous key compares by value, and groups keep the order in which each key
            // first appears. For example, two rows for the same customer and container with picked
            // 3 and 5 become one row with picked 8.
            infos.GroupBy(n => new { n.CUSTOMER_ID, n.SHIPPING_CONTAINER_ID }).ToList().ForEach(x =>
            {
                // Only the key fields come from this row, so DTO fields not set below keep their
                // defaults.
                var first = x.First();
                result.Add(new ShippingContainerReviewDTO
                {
                    CUSTOMER_ID = first.CUSTOMER_ID,
                    SHIPPING_CONTAINER_ID = first.SHIPPING_CONTAINER_ID,
                    PICKED_QTY = x.Sum(n => n.PICKED_QTY),
                    REVIEWED_QTY = x.Sum(n => n.REVIEWED_QTY),
                    UNREVIEW_QTY = x.Sum(n => n.UNREVIEW_QTY),
                    WHOLE_CASE_QTY = x.Sum(n => n.WHOLE_CASE_QTY),
                    MIXED_CASE_QTY = x.Sum(n => n.MIXED_CASE_QTY)
                });
            });
            // Holds one row per distinct customer and container pair, and is empty when no detail
            // rows match.
            return result;
        }

    }
}
