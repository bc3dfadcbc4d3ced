/*
 * Declares the process service for one shipping order and its details, and also implements
 * IHasWhService. Init binds an order id, which ShippingOrderId exposes, and ProcessDetails lists
 * the details being processed. Create, Edit and the detail methods change order data. UpdateOrder
 * takes an optional isMustUpdateStatus flag that defaults to false. The overloads that take cached
 * related data run stockup, auto-assign stockup, allocation, picking and shipping.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound
{
    public interface IShippingOrderProcessService : IHasWhService
    {
        void Init(string shippingOrderId);

        string ShippingOrderId { get; }
        List<shipping_order_detail> ProcessDetails { get; }

        void CreateDetail(ShippingOrderDetailEditDTO editDTO);

        void UpdateDetail(ShippingOrderDetailEditDTO editDTO);

        void Create(ShippingOrderEditDTO editDTO);

        void SendAppointmentMessage();

        /// <summary>
        /// Takes the detail edit DTOs together with an operation string; IsCheckStatus defaults to
        /// true.
        /// </summary>
        void AttachOrderDetails(List<DTO.Edit.ShippingOrderDetailEditDTO> details, string operation, bool IsCheckStatus = true);
        /// <summary>
        /// 编辑出库订单
        /// </summary>
        /// <param name="editDTO"></param>
        void Edit(ShippingOrderEditDTO editDTO);

        void UpdateOrder(bool isMustUpdateStatus = false);

        void SetRelatedData(CacheShippingOrderRelatedData relatedData);

        List<string> CalcUnReviewShippingOrderIds(QueryModel filter);

        void ProhibitShippingAllowed(string orderId);

        /// <summary>
        /// This overload takes a shipping_order entity, while the other Shipping overload takes
        /// cached related data.
        /// </summary>
        void Shipping(shipping_order order);

        void PrepareData(List<ShippingOrderEditDTO> editDTOs);

        void Stockup(CacheShippingOrderRelatedData relatedData);
        void StockupAutoAssign(CacheShippingOrderRelatedData relatedData);
        void Allocate(CacheShippingOrderRelatedData relatedData);
        void Pick(CacheShippingOrderRelatedData relatedData);
        void Shipping(CacheShippingOrderRelatedData relatedData);
    }
}
