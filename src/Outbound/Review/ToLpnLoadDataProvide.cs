/*
 * Loads review data when the scanned code is a target LPN, and finds the orders whose pick details
 * carry that TO_LPN_ID. With exactly one order it registers that order at once. With several it
 * registers none, and GetOrderIdInfo flags IsMultiOrder. IdentifyOrder with a scanned SKU then
 * narrows the orders to those that picked the SKU onto the LPN, registers the first and records it
 * in the stored info. Validation is skipped while no order is registered.
 */
namespace SCM.WMS7.Service.Outbound.Review
{
    using Quantum.Framework;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using SCM.WMS7.DTO.Api.Request;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using System;
    using System.Collections.Generic;
    using System.Linq;


    /// <summary>「ToLPN」类型的出库复核数据加载器
    /// </summary>
    public partial class ToLpnLoadDataProvide : ShippingOrderLoadDataProvide
    {
        /// <summary>
        /// Null until LoadOrder or IdentifyOrder fills it.
        /// </summary>
        List<string> shippingOrderIds;
        public ToLpnLoadDataProvide(IWmsWorkContext unity) : base(unity) { }

        public override OutReviewOrderIdInfo GetOrderIdInfo()
        {  
            var orderIdInfo= base.GetOrderIdInfo();
            orderIdInfo.Type = OutReviewOrderIdType.ToLpn;
            // Reads shippingOrderIds, so LoadOrder or IdentifyOrder must have run first.
            orderIdInfo.IsMultiOrder = IsMultiOrder();
            return orderIdInfo;
        }

        private bool IsMultiOrder()
        {
            return this.shippingOrderIds.Count > 1;
        }

        #region 实现 ILoadDataProvide
        /// <summary>
        /// Restores from saved info; shippingOrderIds is not filled here.
        /// </summary>
        public override void Init(OutReviewOrderIdInfo orderIdInfo)
        {
            this.orderIdInfo = orderIdInfo;
            relatedData.Register(orderIdInfo.ShippingOrderId);
        }
        public override bool LoadOrder(string orderId)
        {
            this.orderId = orderId;
            shippingOrderIds = GetShippingOrderIds(orderId, null);
            
            // An order is registered only when it is unambiguous. The method still returns true
            // for any LPN that has picks.
            if (shippingOrderIds.Count == 1)
            {
                relatedData.Register(shippingOrderIds.First());
            }
            return shippingOrderIds.Count>0;
           
        }

        public override void IdentifyOrder(string skuId)
        {
            base.IdentifyOrder(skuId);
            // Looks up orders for the LPN stored in orderIdInfo.OrderId. If no order picked this
            // SKU, the registered order stays as it was.
            shippingOrderIds = GetShippingOrderIds(this.orderIdInfo.OrderId, skuId);
            if (shippingOrderIds.Count > 0)
            {
                relatedData.Register(shippingOrderIds.First());
            }
            // Writes the resolved order and packing into the stored info, which GetOrderIdInfo now
            // returns unchanged because IdentifyOrder set the flag.
            this.orderIdInfo.ShippingOrderId = relatedData.OrderId;
            this.orderIdInfo.ShippingPackingId = GetShippingPackingId();
        }

        /// <summary>
        /// The shipping orders picked onto the target LPN (only those with the SKU when one is
        /// given).
        /// </summary>
        private List<string> GetShippingOrderIds(string toLpnId, string skuId)
        {
            var picks = repo.GetQueryableByQuery<shipping_pick_detail>(n => n.TO_LPN_ID == toLpnId, false);
            if (!string.IsNullOrEmpty(skuId))
            {
                picks = picks.Where(n => n.SKU_ID == skuId);
            }
            return picks.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
        }

        public override void ValidateAndInterceptOrder(bool isCanWeight)
        {
            // With several orders and none identified yet, nothing is registered, so validation is
            // skipped.
            if (relatedData.IsRegistered == false)
            {
                return;
            }

            base.ValidateAndInterceptOrder(isCanWeight);           
        }
        #endregion
    }
}
