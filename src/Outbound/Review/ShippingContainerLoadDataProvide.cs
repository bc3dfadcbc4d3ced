/*
 * Loads outbound review data when the scanned code names a shipping container, matched by
 * container id or by LPN number. LoadOrder resolves the container, collects the distinct shipping
 * orders in its details and registers one with the shared relatedData cache. Init instead restores
 * the container from a saved OutReviewOrderIdInfo. The base class's packing detail queries are
 * narrowed to this container. Completion compares the container's TOTAL_QTY with the CARTON_QTY
 * summed over packing details tagged with the container. The cartonNos cache is cleared on every
 * Init and LoadOrder.
 */
namespace SCM.WMS7.Service.Outbound.Review
{
    using Quantum.Framework;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using SCM.WMS7.DTO.Api.Request;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Tools;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    


    /// <summary>「ContainerCode」类型的出库复核数据加载器
    /// </summary>
    public class ShippingContainerLoadDataProvide : ShippingOrderLoadDataProvide
    {
        /// <summary>
        /// Set by LoadOrder from the matched row or by Init from the saved OrderId; every container
        /// query below filters on it.
        /// </summary>
        private string shippingContainerId;

        /// <summary>
        /// Filled only by LoadOrder, as an empty list when no container matched.
        /// </summary>
        private List<string> shippingOrderIds;

        /// <summary>
        /// Carton numbers of this container's packing details. Null means not loaded yet, and
        /// GetPackingDetails then applies no carton filter.
        /// </summary>
        private List<string> cartonNos;

        public ShippingContainerLoadDataProvide(IWmsWorkContext unity) : base(unity) { }

        /// <summary>
        /// Prefers the order saved in orderIdInfo. Without one it falls back to the first order
        /// found in the container details, which is null for an empty list.
        /// </summary>
        private string ShippingOrderId
        {
            get
            {
                if (orderIdInfo == null)
                {
                    return shippingOrderIds.FirstOrDefault();
                }
                else
                {
                    return orderIdInfo.ShippingOrderId;
                }
            }
        }

        #region 实现 ILoadDataProvide

        /// <summary>
        /// Keeps the base result, which holds the registered order and its packing id, but
        /// overwrites Type and OrderId. A later Init reads OrderId back as the container id.
        /// </summary>
        public override OutReviewOrderIdInfo GetOrderIdInfo()
        {
            var orderIdInfo = base.GetOrderIdInfo();
            orderIdInfo.Type = OutReviewOrderIdType.ContainerCode;
            orderIdInfo.OrderId = shippingContainerId;
            return orderIdInfo;
        }

        /// <summary>
        /// orderIdInfo is assigned first so that ShippingOrderId resolves from it, because Init
        /// does not fill shippingOrderIds.
        /// </summary>
        public override void Init(OutReviewOrderIdInfo orderIdInfo)
        {
            this.orderIdInfo = orderIdInfo;
            shippingContainerId = orderIdInfo.OrderId;
            // The container may differ from the previous load, so cached carton numbers are
            // discarded.
            cartonNos = null;
            relatedData.Register(ShippingOrderId);
        }

        public override bool LoadOrder(string orderId)
        {
            // The status filter applies only to an LPN match; a direct container id match is
            // accepted at any status here and is checked later in validation.
            var canReviewStatus = new int?[] { ShippingContainerStatus.New, ShippingContainerStatus.Pick, ShippingContainerStatus.PartReview };
            // If several containers match, only the first id is used.
            var shippingContainers = repo.GetQueryableByQuery<shipping_container>(n => (n.SHIPPING_CONTAINER_ID == orderId || (n.LPN_NO == orderId && canReviewStatus.Contains(n.STATUS))), false).Select((s) => s.SHIPPING_CONTAINER_ID).FirstOrDefault();
            if (!string.IsNullOrEmpty(shippingContainers))
            {
                shippingContainerId = shippingContainers;
                shippingOrderIds = repo.GetQueryableByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId, false).Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                // While orderIdInfo is still null, this registers the first order listed in the
                // container details.
                relatedData.Register(ShippingOrderId);
            }
            else
            {
                // An empty list keeps later Count checks valid and makes this method return false.
                shippingOrderIds = new List<string>();
            }
            cartonNos = null;
            // A container that is found but has no detail rows still returns false.
            return shippingOrderIds.Count > 0;
        }

        /// <summary>
        /// Runs the checks in this order: a single order, then container status, then the base
        /// order-status or weighing check. Each check throws BusinessException on failure.
        /// </summary>
        public override void ValidateAndInterceptOrder(bool isCanWeight)
        {
            CheckOrderUnique();
            CheckContainerStatus();
            base.ValidateAndInterceptOrder(isCanWeight);
        }

        private void CheckOrderUnique()
        {
            // A container whose details point at two or more shipping orders is rejected.
            if (shippingOrderIds.Count > 1)
            {
                throw new BusinessException($"容器明细[{shippingContainerId}]存在多个出库订单");
            }
        }

        private void CheckContainerStatus()
        {
            // Only Pick and Review pass. This is not the status set LoadOrder accepts for an LPN,
            // so a container found by LPN while New is still rejected here.
            var canReviewStatus = new int?[] { ShippingContainerStatus.Pick, ShippingContainerStatus.Review };
            if (!repo.GetQueryableByQuery<shipping_container>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId && canReviewStatus.Contains(n.STATUS), false).Any())
            {
                throw new BusinessException($"容器明细[{shippingContainerId}]不是拣货完成或复核状态");
            }
        }

        /// <summary>
        /// Loads the carton numbers once per load. ShippingPackingId may itself build orderIdInfo
        /// through GetOrderIdInfo.
        /// </summary>
        private void SetCartonNos()
        {
            if (cartonNos == null)
            {
                cartonNos = repo.GetQueryableByQuery<shipping_packing_detail>(n => n.SHIPPING_PACKING_ID == ShippingPackingId && n.SHIPPING_CONTAINER_ID == shippingContainerId, false).Select(n => n.CARTON_NO).ToList();
            }
        }

        /// <summary>
        /// Filters by packing and container. The carton filter is added only after
        /// GetPackingDetailList has loaded cartonNos.
        /// </summary>
        public override List<shipping_packing_detail> GetPackingDetails()
        {
            var searchParameter = CommonMethod.BuildSearchParameters(false, new[] { new ConditionItem() { Field = "SHIPPING_PACKING_ID", Value = ShippingPackingId }, new ConditionItem() { Field = "SHIPPING_CONTAINER_ID", Value = shippingContainerId } });
            if (cartonNos != null)
            {
                searchParameter.QueryModel.Items.Add(new ConditionItem() { Field = "CARTON_NO", Method = QueryMethod.In, Value = cartonNos });
            }
            return packingService.SearchPackingDetails(searchParameter);
        }

        /// <summary>
        /// Detail list rows carry carton numbers rather than a container id, so this container's
        /// cartons are resolved first and used as an In filter.
        /// </summary>
        public override List<shipping_packing_detail_list> GetPackingDetailList()
        {
            if (cartonNos == null)
            {
                SetCartonNos();
            }
            var searchParameter = CommonMethod.BuildSearchParameters(false, new[] { new ConditionItem() { Field = "SHIPPING_PACKING_ID", Value = ShippingPackingId }, new ConditionItem() { Field = "CARTON_NO", Method = QueryMethod.In, Value = cartonNos } });
            return packingService.SearchPackingDetailList(searchParameter);
        }

        /// <summary>
        /// Tags the detail with this container, which is what BuildPackingDetailFilter, IsCompleted
        /// and IsReviewedCompleted query by.
        /// </summary>
        public override void FlagPackingDetail(shipping_packing_detail detail)
        {
            detail.SHIPPING_CONTAINER_ID = shippingContainerId;
        }

        public override System.Linq.Expressions.Expression<Func<shipping_packing_detail, bool>> BuildPackingDetailFilter()
        {
            return n => n.SHIPPING_CONTAINER_ID == shippingContainerId;
        }

        // 返回点击“完成复核”按钮时，发送POST通知
        public override Tuple<OutReviewOrderIdInfo, StandardPostEventCode> MessageCode()
        {
            return new Tuple<OutReviewOrderIdInfo, StandardPostEventCode>(this.orderIdInfo, StandardPostEventCode.ORDER_OVER_REVIEWED);
        }

        /// <summary>
        /// Compares what remains on each side: container total minus skuPickedQty against packed
        /// CARTON_QTY minus skuReviewQty, with missing values as 0. Example: TOTAL_QTY 10, picked
        /// 4, packed sum 7, review 1 gives 6 == 6, so true.
        /// </summary>
        public override bool IsCompleted(decimal skuPickedQty, decimal skuReviewQty)
        {
            var skuQty = repo.GetQueryableByQuery<shipping_container>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId, true).Select(n => n.TOTAL_QTY).FirstOrDefault();
            var totalReviewdQty = repo.GetQueryableByQuery<shipping_packing_detail>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId, true).Sum(s => (decimal?)s.CARTON_QTY);

            return (skuQty ?? 0) - skuPickedQty == (totalReviewdQty ?? 0) - skuReviewQty;
        }

        /// <summary>
        /// Done when the CARTON_QTY summed over packing details on the container equals TOTAL_QTY.
        /// With no packing details the sum is 0, so this is true only when TOTAL_QTY is 0 or null.
        /// </summary>
        public override bool IsReviewedCompleted()
        {
            var orderQty = repo.GetQueryableByQuery<shipping_container>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId, true).Select(n => n.TOTAL_QTY).FirstOrDefault();
            var reviewdQty = repo.GetQueryableByQuery<shipping_packing_detail>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId, true).Sum(n => (decimal?)n.CARTON_QTY);

            return (orderQty ?? 0) == (reviewdQty ?? 0);
        }
        #endregion
    }
}
