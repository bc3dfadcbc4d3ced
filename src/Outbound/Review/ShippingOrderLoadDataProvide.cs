/*
 * Base review loader for scans of a shipping order number, matched on either the internal or the
 * external order id. LoadOrder resolves the internal id and registers it with the shared
 * relatedData cache. Pick-detail queries and processor checks key on relatedData.OrderId.
 * GetOrderIdInfo packages the scan, the order and its packing id, which ShippingPackingId builds
 * lazily and caches in orderIdInfo. Container and LPN loaders override the virtual members.
 * IdentifyOrder freezes orderIdInfo so that later GetOrderIdInfo calls return it unchanged.
 */
namespace SCM.WMS7.Service.Outbound.Review
{
    using Quantum.Framework;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.WMS7.DTO.Api.Request;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.Tools;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary> 「OrderId」类型的出库复核数据加载器，即出库订单类型
    /// </summary>
    public partial class ShippingOrderLoadDataProvide : ILoadDataProvide
    {
        protected IWmsWorkContext unity;
        protected CrudRepositoryBase repo;
        protected CacheShippingOrderRelatedData relatedData;
        protected ShippingPackingServiceNew packingService;
        /// <summary>
        /// Set by Init, by the lazy ShippingPackingId getter or by subclasses; it stays null after
        /// LoadOrder alone.
        /// </summary>
        protected OutReviewOrderIdInfo orderIdInfo;
        /// <summary>
        /// The scanned text as given, which may be an external order id.
        /// </summary>
        protected string orderId;
        /// <summary>
        /// Set by IdentifyOrder; once true, GetOrderIdInfo returns the stored orderIdInfo instead
        /// of building a new one.
        /// </summary>
        private bool isIdentifyOrderBySku;

        /// <summary>
        /// The cache resolved here is handed to the weight and review processors in
        /// ValidateAndInterceptOrder.
        /// </summary>
        public ShippingOrderLoadDataProvide(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            packingService = unity.Resolve<ShippingPackingServiceNew>();
        }

        /// <summary>
        /// Restores from saved info without a database lookup, and registers the already resolved
        /// ShippingOrderId rather than the scanned OrderId.
        /// </summary>
        public virtual void Init(OutReviewOrderIdInfo orderIdInfo)
        {
            this.orderIdInfo = orderIdInfo;
            this.orderId = this.orderIdInfo?.OrderId;
            relatedData.Register(orderIdInfo.ShippingOrderId);
        }

        /// <summary>
        /// The first read builds the info through the virtual GetOrderIdInfo and caches it. Later
        /// reads reuse the cached value even if relatedData changes.
        /// </summary>
        public string ShippingPackingId
        {
            get
            {
                if (orderIdInfo == null)
                {
                    this.orderIdInfo = GetOrderIdInfo();
                }

                return this.orderIdInfo.ShippingPackingId;
            }
        }

        public virtual bool LoadOrder(string orderId)
        {
            this.orderId = orderId;
            // Matches the internal or external id and takes the first match; the result is null
            // when nothing matches.
            var orderID = repo.GetQueryableByQuery<shipping_order>(n => n.SHIPPING_ORDER_ID == orderId || n.EXTERNAL_ORDER_ID == orderId, false)
                             .Select(n => n.SHIPPING_ORDER_ID)
                             .FirstOrDefault();

            // Registration happens before the result is checked, so a miss registers null.
            relatedData.Register(orderID);

            return !string.IsNullOrEmpty(orderID);

        }

        /// <summary>
        /// The scanned order must be at a status that allows reviewing it (the order is
        /// intercepted first: ReviewProcessor.CheckOrderCanReviewAndIntercept), or, when
        /// weighing is allowed, weighing it (WeightProcessor.CheckOrderCanWeight).
        /// </summary>
        public virtual void ValidateAndInterceptOrder(bool isCanWeight)
        {
            if (isCanWeight)
            {
                // Each processor receives this loader's cache through SetRelatedData before Init.
                // The weighing path returns early and does not run the review interception.
                var weightProcessor = unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.WeightProcessor>();
                weightProcessor.SetRelatedData(relatedData);
                weightProcessor.Init(relatedData.OrderId);
                weightProcessor.CheckOrderCanWeight();
                return;
            }
            var reviewProcessor = unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.ReviewProcessor>();
            reviewProcessor.SetRelatedData(relatedData);
            reviewProcessor.Init(relatedData.OrderId);
            reviewProcessor.CheckOrderCanReviewAndIntercept();
        }

        /// <summary>
        /// Returns null when no order is registered. It first looks for a packing owned directly by
        /// the order, then for a packing that lists the order in shipping_packing_order_list,
        /// taking the first match each time.
        /// </summary>
        protected string GetShippingPackingId()
        {
            string shippingPackingId = null;
            if (relatedData.IsRegistered == true)
            {
                shippingPackingId = repo.GetQueryableByQuery<shipping_packing>(n => n.SHIPPING_ORDER_ID == relatedData.OrderId, false).Select(n => n.SHIPPING_PACKING_ID).FirstOrDefault();

                if (string.IsNullOrEmpty(shippingPackingId))
                {
                    shippingPackingId = repo.GetQueryableByQuery<shipping_packing_order_list>(n => n.SHIPPING_ORDER_ID == relatedData.OrderId, false).Select(n => n.SHIPPING_PACKING_ID).FirstOrDefault();
                }
            }
            return shippingPackingId;
        }

        /// <summary>
        /// Unless the order was identified by SKU, each call builds a new info and repeats the
        /// packing lookup.
        /// </summary>
        public virtual OutReviewOrderIdInfo GetOrderIdInfo()
        {
            if (isIdentifyOrderBySku == true)
            {
                return this.orderIdInfo;
            }
            else
            {
                return new OutReviewOrderIdInfo()
                {
                    OrderId = orderId,
                    ShippingOrderId = relatedData.OrderId,
                    Type = OutReviewOrderIdType.OrderId,
                    ShippingPackingId = GetShippingPackingId()
                };
            }
        }

        /// <summary> 获取普通订单可以拣货的状态.已拣货、部分拣货、部分出库、部分复核、已复核、已出库
        /// </summary>
        protected int[] GetVaildPickStatus()
        {
            return new[] { OrderStatus.PartPicked, OrderStatus.Picked, OrderStatus.PartShipped, OrderStatus.PartReviewed, OrderStatus.Reviewed, OrderStatus.Shipped };
        }

        /// <summary>
        /// Reads pick rows of the registered order whose ORDER_STATUS_SC is in the valid status
        /// list, optionally narrowed by SKU and by a dynamic filter. Each row maps to its
        /// quantities, with null as 0.
        /// </summary>
        public virtual Dictionary<shipping_pick_detail, OrderQty> GetPickDetails(string skuId = null, QueryModel filter = null)
        {
            var validStatus = GetVaildPickStatus();
            var query = repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == relatedData.OrderId && validStatus.Contains(n.ORDER_STATUS_SC), false);
            if (!string.IsNullOrEmpty(skuId))
            {
                query = query.Where(n => n.SKU_ID == skuId);
            }

            if (filter != null)
            {
                query = query.Where(filter, "");
            }

            return query.ToList().ToDictionary(n => n, n => new OrderQty
            {
                ALLOCATED_QTY = n.ALLOCATED_QTY ?? 0,
                PICKED_QTY = n.PICKED_QTY ?? 0,
                REVIEWED_QTY = n.REVIEWED_QTY ?? 0,
                SHIPPED_QTY = n.SHIPPED_QTY ?? 0
            });
        }

        /// <summary>
        /// Returns every packing detail of the order's packing; subclasses narrow this.
        /// </summary>
        public virtual List<shipping_packing_detail> GetPackingDetails()
        {
            var searchParameter = CommonMethod.BuildSearchParameters(false, new[] { new ConditionItem() { Field = "SHIPPING_PACKING_ID", Value = ShippingPackingId } });
            return packingService.SearchPackingDetails(searchParameter);
        }

        public virtual List<shipping_packing_detail_list> GetPackingDetailList()
        {
            var searchParameter = CommonMethod.BuildSearchParameters(false, new[] { new ConditionItem() { Field = "SHIPPING_PACKING_ID", Value = ShippingPackingId } });
            return packingService.SearchPackingDetailList(searchParameter);
        }

        /// <summary>
        /// Order-level review does not tag packing details.
        /// </summary>
        public virtual void FlagPackingDetail(shipping_packing_detail detail)
        {
            return;
        }

        public virtual System.Linq.Expressions.Expression<Func<shipping_packing_detail, bool>> BuildPackingDetailFilter()
        {
            return null;
        }

        // 返回点击“完成复核”按钮时，发送POST通知
        public virtual Tuple<OutReviewOrderIdInfo, StandardPostEventCode> MessageCode()
        {
            return new Tuple<OutReviewOrderIdInfo, StandardPostEventCode>(this.orderIdInfo, StandardPostEventCode.ORDER_OVER_REVIEWED);
        }

        #region 订单类型需要的计算逻辑
        /// <summary>
        /// The order loader never reports completion here.
        /// </summary>
        public virtual bool IsCompleted(decimal skuPickedQty, decimal skuReviewQty)
        {
            return false;
        }

        /// <summary>
        /// packingService must be initialised with the packing id before the property is read; the
        /// same holds for the seal check below.
        /// </summary>
        public virtual bool IsReviewedCompleted()
        {
            this.packingService.Init(ShippingPackingId);
            return packingService.IsReviewedCompleted;
        }
        public virtual bool IsDeatailAllSealPackingCompleted()
        {
            this.packingService.Init(ShippingPackingId);
            return packingService.IsDeatailAllSealPackingCompleted;
        }

        /// <summary>
        /// Requires existing info that is not already identified, otherwise it throws
        /// BusinessException. The skuId is not used here; subclasses use it to pick the order.
        /// </summary>
        public virtual void IdentifyOrder(string skuId)
        {
            CheckOrderIdInfoExist();
            CheckIsIdentifyOrder();
            this.isIdentifyOrderBySku = true;
        }

        private void CheckOrderIdInfoExist()
        {
            if (this.orderIdInfo == null)
            {
                throw new BusinessException(C.R("订单ID信息为空"));
            }
        }

        private void CheckIsIdentifyOrder()
        {
            if (this.orderIdInfo.IsIdentifyOrder == true)
            {
                throw new BusinessException(C.R("订单已确定,不需要货品扫描"));
            }
        }
        #endregion

    }
}
