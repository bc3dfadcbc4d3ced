using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service.Dependency;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Query;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common;
using SCM.RoleManage.IService;
using Quantum.Framework;
using SCM.WMS7.Model.AutoMapper;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Code;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Interface;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.DTO.Receiving.Receipt;
using SCM.WMS7.Service.StockRecord;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.CustomerService.Vendor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        UnitOfWork<scmwmsContext> unitofWork;
        WHConfigQueryDTO _whModel;
        NextNumGenService _nextNumberGenService;
        string receiptId;
        string skuId;
        string loadId;
        PackingOptions options;
        QueryModel conditions;
        ReceivingProcessor _receivingProc;
        InboundCommonMethod _inboundCommond;
        bool _isExtId = false;
        bool _isCancelReceipted = false;
        string _cancelUse = "";
        string _cancelReason = "";
        List<String> _receiptIds;
        List<decimal> _lineIds;
        receipt receiptModel;
        List<receipt_detail> receiptDetails;
        List<receipt_detail> processDetails;
        string lineIdFieldName;
        string receiptIdFieldName;
        List<int> noProcessStatus;
        List<receipt> receipts;
        List<receipt_detail_history> _receiptHistories;

        DTO_LOGIN_USER_INFO LoginUser => Common.Utility.GetLoginUser();

        /// <summary>
        /// Setters return this so calls can be chained before a check runs.
        /// </summary>
        public SolnoRenService SetCondition(QueryModel search)
        {
            conditions = search;
            return this;
        }

        public SolnoRenService SetCurrentLoadId(string loadId)
        {
            this.loadId = loadId;
            return this;
        }

        /// <summary>
        /// 自动匹找装车订单号，此方法请谨慎调用
        /// </summary>
        public void SetLoadId(ILoadOrderService loadOrderService, CacheShippingOrderRelatedData shippingReatedData, bool isLoadBySysSetting = true)
        {
            // A load id the caller already set is kept, and forcing a new load skips the lookup.
            // If no load order is found, the load id stays empty.
            if (string.IsNullOrEmpty(loadId) && !options.ForceNewload)
            {
                var loadOrder = GetLoadOrderByOrder(loadOrderService, shippingReatedData, isLoadBySysSetting);

                if (loadOrder is not null)
                {
                    loadId = loadOrder.LOAD_ID;
                }
            }
        }

        public SolnoRenService SetForceNewload(bool forceNewload)
        {
            // options must already be assigned, or this throws.
            options.ForceNewload = forceNewload;
            return this;
        }

        public List<string> GetLpn(int lpnCount)
        {
            var unity = UnityTool.GetUnityContainer();
            // LPN numbers come from the shared "LPN_ID" sequence, so each call uses up lpnCount
            // numbers whether or not they are used.
            return NextNumGenService.GetInstance().GenNextNumStr("LPN_ID", lpnCount, unity);
        }

        void CheckLoadIdMatchOrder(ILoadOrderService loadOrderService, CacheShippingOrderRelatedData shippingReatedData)
        {
            if (!string.IsNullOrEmpty(loadId))
            {
                // The load order found for the order, without system settings, must be the current
                // one. Otherwise the current load id must appear among the order's load orders. An
                // empty load id skips both checks.
                var loadOrder = GetLoadOrderByOrder(loadOrderService, shippingReatedData, false);

                if (loadOrder is not null)
                {
                    if (loadOrder.LOAD_ID != loadId)
                    {
                        throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]不匹配".R(), "LOAD_ID".R(), loadId, "SHIPPING_ORDER_ID".R(), shippingReatedData.OrderId));
                    }
                }
                else
                {
                    var loadOrders = GetLoadOrders(loadOrderService, shippingReatedData);

                    if (loadOrders.Count == 0 || !loadOrders.Any(n => n.LOAD_ID == loadId))
                    {
                        throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]不匹配".R(), "LOAD_ID".R(), loadId, "SHIPPING_ORDER_ID".R(), shippingReatedData.OrderId));
                    }
                }
            }
        }

        void CheckOrderExist(CacheShippingOrderRelatedData shippingReatedData)
        {
            if (shippingReatedData.GetOrder() is null)
            {
                throw new BusinessException(string.Format("{0}[{1}]不存在或已删除".R(), "SHIPPING_ORDER_ID".R(), shippingReatedData.OrderId));
            }
        }

        public void ScanCheck(string shippingOrderId, string skuId)
        {
            // Only inactive SKUs ("N") are rejected here. An SKU id with no row at all passes this
            // check.
            var skus = repo.GetByQuery<sku>(p => p.SKU_ID == skuId && p.IS_ACTIVE == "N");
            if (skus.Count() > 0)
            {
                var skuIds = "";

                foreach (var item in skus)
                {
                    skuIds += item.SKU_ID + ",";
                }
                // The trailing comma is cut off before formatting. This is reached only when at
                // least one row matched, so the string is never empty.
                throw new BusinessException(string.Format("SkuNotEnableStateNoAllowOperator".R(), skuIds.Substring(0, skuIds.Length - 1)));
            }

            CheckSkuAllFilled(shippingOrderId, skuId);
        }

        void CheckSkuAllFilled(string shippingOrderId, string skuId)
        {
            var filledFlag = "已完成";
            // Any pick line for this order and SKU whose PICK_UDF1 is set to something other than
            // the filled flag blocks the scan. An empty PICK_UDF1 never blocks.
            if (repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.SKU_ID == skuId && !string.IsNullOrEmpty(n.PICK_UDF1) && n.PICK_UDF1 != filledFlag).Any())
            {
                throw new BusinessException(string.Format("CustomsDeclaration_000261".R(), "SHIPPING_ORDER_ID".R(), shippingOrderId, "SKU_ID".R(), skuId));
            };
        }

        void CheckShippingContainerCustomer(shipping_trade_partner partner, IShippingContainerService shippingContainerService)
        {
            // With no container order loaded there is nothing to compare, so the check passes.
            if (shippingContainerService.Order is null)
            {
                return;
            }

            // The partner's customer must equal the container order's customer, so one container
            // does not mix customers.
            if (partner.CUSTOMER_NAME != shippingContainerService.Order.CUSTOMER_NAME)
            {
                throw new BusinessException(string.Format("CustomsDeclaration_000262".R(), "SHIPPING_ORDER_ID".R(), partner.SHIPPING_ORDER_ID, "CUSTOMER_NAME".R(), "CUSTOMER_NAME".R(), partner.CUSTOMER_NAME));
            }
        }

        void RecordContainerShippingOrderInfoToLoadOrder(ILoadOrderService loadOrderService, IShippingContainerService shippingContainerService)
        {
            // The container order must not be null here, because its container id is read
            // directly.
            RecordContainerShippingOrderInfoToLoadOrder(loadOrderService, shippingContainerService.GetShippingOrderIds(shippingContainerService.Order.SHIPPING_CONTAINER_ID));
        }

        public List<object> SearchUnReviewInfo(string shippingOrderId)
        {
            // Only picked and partly shipped pick lines count. Quantities are summed per SKU and
            // name, so one SKU under two names gives two rows.
            var pickStatus = new int[] { OrderStatus.Picked, OrderStatus.PartShipped };
            var orderDetails = repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && pickStatus.Contains(n.ORDER_STATUS_SC)).
                Select(n => new
                {
                    n.SKU_ID,
                    n.SKU_NAME,
                    n.PICKED_QTY,
                    n.SHIPPED_QTY
                })
                .GroupBy(n => new { n.SKU_ID, n.SKU_NAME })
                .Select(n => new { n.Key.SKU_ID, n.Key.SKU_NAME, PICKED_QTY = n.Sum(m => m.PICKED_QTY), SHIPPED_QTY = n.Sum(m => m.SHIPPED_QTY) })
                .ToList();

            // Container quantities are summed per SKU only, across all containers of this shipping
            // order.
            var containerDetails = repo.GetQueryableByQuery<shipping_container_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId)
                .Select(n => new { n.SKU_ID, n.SCONTAINER_QTY })
                .GroupBy(n => n.SKU_ID)
                .Select(n => new { SKU_ID = n.Key, SCONTAINER_QTY = n.Sum(m => m.SCONTAINER_QTY) })
                .ToList();

            var list = new List<object>();

            foreach (var order in orderDetails)
            {
                var container = containerDetails.FirstOrDefault(n => n.SKU_ID == order.SKU_ID);
                var pickedQty = order.PICKED_QTY;
                // Picked quantity is cut only by what the containers hold beyond what has already
                // shipped. Example: picked 10, shipped 4, containers 7 gives 10 - (7 - 4) = 7
                // still to pack. If containers hold less than the shipped total, the picked
                // quantity stays as it is.
                if (pickedQty > 0 && container is not null && container.SCONTAINER_QTY >= order.SHIPPED_QTY)
                {
                    pickedQty -= container.SCONTAINER_QTY - order.SHIPPED_QTY;
                }

                // An SKU with a zero or negative remainder is left out, so an empty list means
                // every picked line is fully packed.
                if (!(pickedQty <= 0))
                {
                    list.Add(new { order.SKU_ID, order.SKU_NAME, PICKED_QTY = pickedQty });
                }
            }

            return list;
        }

        void CheckLoadOrderHasMultiOrder(CacheShippingOrderRelatedData shippingReatedData, LoadOrderQueryDTO loadOrder)
        {
            if (loadOrder is not null)
            {
                // LOAD_UDF4 on the load order holds the shipping order it was opened for. A
                // different order fails even before the containers are looked at.
                if (loadOrder.LOAD_UDF4 != shippingReatedData.GetOrder().SHIPPING_ORDER_ID)
                {
                    throw new BusinessException("同一装车订单下出库订单的运输方式、承运商、送货地址需一致！".R());
                }

                var shippingContainerIds = repo.GetQueryableByQuery<shipping_container>(a => a.LOAD_ID == loadOrder.LOAD_ID)
                    .Select(n => n.SHIPPING_CONTAINER_ID)
                    .ToList();

                if (shippingContainerIds.Count > 0)
                {
                    var shippingOrders = repo.GetQueryableByQuery<shipping_container_detail>(a => shippingContainerIds.Contains(a.SHIPPING_CONTAINER_ID))
                        .Select(n => n.SHIPPING_ORDER_ID)
                        .Distinct()
                        .ToList();

                    // The load order's containers may hold only one shipping order. A load with no
                    // containers passes.
                    if (shippingOrders.Count > 1)
                    {
                        throw new BusinessException("同一装车订单下出库订单的运输方式、承运商、送货地址需一致！".R());
                    }
                }
            }
        }

        void CheckOrderDetailExist(string shippingOrderId, string skuId, List<shipping_order_detail> orderDetails)
        {
            // Only an empty list fails. The SKU id is used just for the message.
            if (orderDetails.Count == 0)
            {
                throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]不存在或已删除".R(), "SHIPPING_ORDER_ID".R(), shippingOrderId, "SKU_ID".R(), skuId));
            }
        }
    }
}
