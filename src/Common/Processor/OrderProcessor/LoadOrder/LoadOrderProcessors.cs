/*
 * Ships a load order and moves it to Shipped status. Init registers the load order id in a shared
 * cache, and the order, its details and its status record are then read back through that cache.
 * Shipping checks that the order exists and is in Load status. It then marks the details of
 * shipped shipping orders as Shipped, and promotes the order itself only when every detail has
 * that status. A caller can pass a list of shipped shipping order ids; without one, the database
 * decides which orders count as shipped. An event log entry is written only when the whole order
 * ends up Shipped.
 */
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;

using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using System.Linq;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using static SCM.WMS7.DTO.Enum.LoadOrderStatus;
using static SCM.WMS7.DTO.Enum.OrderStatus;
using static SCM.WMS7.DTO.Enum.ShippingContainerStatus;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor.LoadOrder
{
    public class LoadOrderProcessors : ILoadOrderProcessors
    {
        /// <summary>
        /// Target status code, set by Shipping or SetProcessStatus. Status looks up the matching
        /// status record with it, so UpdateLoadOrderStatus compares details against whichever code
        /// was set last.
        /// </summary>
        int status;
        private IWmsWorkContext unity;

        private MessageTool MessageTool => unity.Resolve<MessageTool>();
        private BaseService fillService;
        private CrudRepositoryBase repo;
        DTO_LOGIN_USER_INFO user;
        List<string> shipedShippingOrderIds;
        private CacheLoadOrderRelatedData cacheLoadOrder;
        Func<load_order_detail, bool> detailFilter;
        UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        CacheShippingOrderRelatedData cacheShippingOrder;
        CacheShippingContainerRelatedData cacheShippingContainer;

        public LoadOrderProcessors(
            CacheLoadOrderRelatedData cacheLoadOrder,
            CacheShippingOrderRelatedData cacheShippingOrder,
            CacheShippingContainerRelatedData cacheShippingContainer,
            CrudRepositoryBase repo, BaseService fillService
            , IWmsWorkContext unity,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.repo = repo;
            this.unity = unity;
            this.fillService = fillService;
            this.unitOfWorkWrap = unitOfWorkWrap;
            this.cacheLoadOrder = cacheLoadOrder;
            this.cacheShippingOrder = cacheShippingOrder;
            this.cacheShippingContainer = cacheShippingContainer;
        }

        /// <summary>
        /// The login user is fetched once and reused for every later audit stamp on this instance.
        /// </summary>
        DTO_LOGIN_USER_INFO User
        {
            get
            {
                if (user == null)
                {
                    user = UserContext.GetLoginUser();
                }

                return user;
            }
        }

        load_status Status
            => cacheLoadOrder.GetStatus(status);

        public void SetProcessStatus(int status)
        {
            this.status = status;
        }

        load_order Order
          => cacheLoadOrder.GetOrder();

        List<load_order_detail> Details
          => cacheLoadOrder.GetDetails();

        public void Init(string shippingOrderId)
        {
            cacheLoadOrder.Register(shippingOrderId);
        }

        /// <summary>
        /// An empty list means none was supplied, and BuildShipedLoadDetail then queries the
        /// database instead.
        /// </summary>
        public void SetShipedShippingOrderIds(List<string> shipedShippingOrderIds)
        {
            this.shipedShippingOrderIds = shipedShippingOrderIds;
        }

        public void Shipping()
        {
            // This is set before the checks so that the Status lookup in UpdateLoadOrderStatus
            // resolves the Shipped record.
            status = LoadOrderStatus.Shipped;

            CheckExist();
            CheckOrderStatus(LoadOrderStatus.Load.ToString());

            var shippingDetails = BuildShipedLoadDetail();

            UpdateLoadOrderDetailStatus(shippingDetails, LoadOrderStatus.Shipped);

            // This runs after the detail updates because it promotes the order only when no detail
            // is left in another status; after a partial shipment the order keeps Load status.
            UpdateLoadOrderStatus();

            ShippingSaveMessage();

        }

        void ShippingSaveMessage()
        {
            // A partial shipment leaves the order unshipped, so no event is logged for it.
            if (Order.LOAD_STATUS != LoadOrderStatus.Shipped.ToString())
            {
                return;
            }

            var loadOrderData = WmsAutoMapper.Mapper.Map<load_order, LoadOrderEditDTO>(Order);
            loadOrderData.LOAD_STATUS_CODE = LoadOrderStatus.Shipped.ToString();

            MessageTool.SaveUdfPostEventLog(C.R("装车发货"), loadOrderData, Order.LOAD_ID);
        }

        /// <summary>
        /// Picks the details to ship by comparing counts only. For details covering orders A, B and
        /// C, a supplied list [A, B] yields the details of A and B. Any supplied list of three ids
        /// yields all details, without checking membership.
        /// </summary>
        List<load_order_detail> BuildShipedLoadDetail()
        {
            var details = Details;

            var shipedShippingOrderIds = this.shipedShippingOrderIds;
            var allShippingOrdeIds = details.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();

            if (!shipedShippingOrderIds.IsEmpty()
          && allShippingOrdeIds.Count == shipedShippingOrderIds.Count)
            {
                return details;
            }

            // A non-empty supplied list of a different size skips this query and is used directly
            // as the filter.
            if (shipedShippingOrderIds.IsEmpty())
            {
                // Takes the ids of those shipping orders on this load order whose own status is
                // already Shipped.
                shipedShippingOrderIds = repo.GetQueryableByQuery<shipping_order>(
            s => allShippingOrdeIds.Contains(s.SHIPPING_ORDER_ID)
            && s.ORDER_STATUS_SC == OrderStatus.Shipped)
              .Select(s => s.SHIPPING_ORDER_ID)
              .ToList();
            }

            if (allShippingOrdeIds.Count == shipedShippingOrderIds.Count)
            {
                return details;
            }

            return details.Where(w => shipedShippingOrderIds.Contains(w.SHIPPING_ORDER_ID)).ToList();
        }

        /// <summary>
        /// Throws when the order's status is not one of the accepted codes. The message names the
        /// accepted codes by their display names from the load status code setting.
        /// </summary>
        void CheckOrderStatus(params string[] status)
        {
            string loadOrderStatus = Order.LOAD_STATUS;
            if (!status.Contains(loadOrderStatus))
            {
                SysCodeSetting shippingContainerStatus = new SysCodeSetting(SysCodeSetting.LOAD_STATUS, this.unity);
                throw new BusinessException(string.Format(C.R("装车单[{0}]不是[{1}]状态"),
                  Order.LOAD_ID, status.Select(n => shippingContainerStatus.GetDetailName(n.ToString())).ToList().Plain()));
            }
        }

        void CheckExist()
        {
            if (Order == null)
            {
                throw new BusinessException(C.R("装车单") + ":[" + cacheLoadOrder.OrderId + "]" + C.R("不存在或已删除") + "!");
            }
        }

        void UpdateLoadOrderDetailStatus(List<load_order_detail> details, int status)
        {
            foreach (var detailInfo in details)
            {
                detailInfo.LOAD_STATUS = status.ToString();
                fillService.AutoFillModelData(detailInfo);
                repo.Update(detailInfo);
            }
        }

        public void UpdateLoadOrderStatus()
        {
            // With no status record for the current code, nothing changes.
            if (Status == null) { return; }

            // Details is read again from the cache, so this check covers all details of the order,
            // not only the ones just updated.
            if (Details
                .Where(w => w.LOAD_STATUS != Status.STATUS.ToString())
                .Any())
            {
                return;
            }

            Status.EXECUTE_B_DATE = DateTime.Now;
            Status.EXECUTE_E_DATE = DateTime.Now;
            Status.EXECUTE_BY = User.UserID;

            Status.UPDATED_DATE = DateTime.Now;
            Status.UPDATED_BY = User.UserID;
            Order.LOAD_STATUS = Status.STATUS.ToString();
            // A fresh row version is generated each time the order's status is changed here.
            Order.ROW_VERSION = CommonMethod.GenerateUUID();

            Order.ACTUAL_SHIP_DATE = DateTime.Now;

            fillService.AutoFillModelData(Order);
        }

    }
}
