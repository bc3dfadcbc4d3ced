/*
 * Holds one batch of outbound order data supplied by the caller, fills the scope's shipping-order
 * cache with it, and then serves per-order slices of it. Init may run only once: it stores the
 * lists, fills the cache, caches owner and SKU data for the picks, and can reserve
 * inventory-transaction numbers. SetPickStatus and IsPrepareInvTranId must be set before Init to
 * take effect. Callers choose an order with SetCurrentOrderId, and the getters then filter each
 * list by that id.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.NextNumGen;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.WebUI;
using System;

namespace SCM.WMS7.Service.Common.DataPrepare
{
    public class OutboundDataPrepare
    {
        /// <summary>
        /// Read only inside Init, so setting it afterwards has no effect.
        /// </summary>
        public bool IsPrepareInvTranId { get; set; } = false;
        /// <summary>
        /// Used only when Init gets no picks; with picks, the pick count decides how many numbers
        /// are reserved.
        /// </summary>
        public int PrepareInvTranCount { get; set; } = 0;

        IWmsWorkContext unity;

        ShippingOrderRelatedData relatedData;

        CacheOwnerInfo ownerData;
        public CacheOwnerInfo OwnerData => ownerData;

        /// <summary>
        /// Once true, any further Init call throws.
        /// </summary>
        public bool IsPrepared => isPrepared;

        NextNumGenProvide nextNumProvide;

        public OutboundDataPrepare(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.ownerData = unity.Resolve<CacheOwnerInfo>();
            this.nextNumProvide = unity.Resolve<NextNumGenProvide>();
            // The scope's order cache, which Init fills (nothing else set it).
            this.relatedData = unity.Resolve<ShippingOrderRelatedData>();
        }

        public void SetCurrentOrderId(string orderId)
        {
            currOrderId = orderId;
        }

        /// <summary>
        /// Null until SetCurrentOrderId is called; every per-order getter returns null while it is
        /// null or empty.
        /// </summary>
        string currOrderId;
        List<string> orderIds;
        List<shipping_order> orders;
        List<shipping_process> orderProcess;
        List<shipping_process_list> process;
        List<shipping_trade_partner> parters;
        List<shipping_transport> transports;
        List<shipping_udf> udfs;
        List<shipping_order_detail> detailWithLineIds;
        List<shipping_order_detail> details;
        List<shipping_stockup_detail> stockupDetails;
        List<shipping_equipment_detail> equipmentDetails;
        List<shipping_pick_detail> picks;
        List<lot_attribute> lotAttrs;
        bool isPrepared = false;
        /// <summary>
        /// Null means FillData applies no pick-status filter.
        /// </summary>
        int? pickStatus;
        List<decimal> lineIds;
        public void Init(List<string> orderIds,
          List<shipping_order> orders,
          List<shipping_process> orderProcess,
          List<shipping_process_list> process,
          List<shipping_trade_partner> parters,
          List<shipping_transport> transports,
          List<shipping_udf> udfs,
          List<shipping_pick_detail> picks = null,
          List<shipping_order_detail> detailWithLineIds = null,
          List<shipping_stockup_detail> stockupDetails = null,
          List<shipping_equipment_detail> equipmentDetails = null,
          List<lot_attribute> lotAttrs = null,
          List<shipping_order_detail> details = null,
          List<decimal> lineIds = null)
        {
            // A second Init throws, so one instance serves one batch.
            if (isPrepared)
            {
                throw new BusinessException(C.R("DataPrepare_OutboundDataPrepare_000001"));
            }
            // An empty id list is rejected with ArgumentNullException, not a business error.
            if (orderIds == null || orderIds.Count == 0)
            {
                throw new ArgumentNullException(nameof(orderIds));
            }

            this.orderIds = orderIds;
            this.orders = orders;
            this.orderProcess = orderProcess;
            this.process = process;
            this.parters = parters;
            this.transports = transports;
            this.udfs = udfs;
            this.picks = picks;
            this.detailWithLineIds = detailWithLineIds;
            this.details = details;
            this.stockupDetails = stockupDetails;
            this.equipmentDetails = equipmentDetails;
            this.lotAttrs = lotAttrs;
            this.lineIds = lineIds;
            // Set before FillData, so if filling fails this instance still refuses another Init.
            isPrepared = true;

            FillData();
            PrepareSkuInfo();            
            if (IsPrepareInvTranId)
            {
                PrepareInvTranIds();
            }
        }

        private void PrepareInvTranIds()
        {
            // With picks, one number is reserved per pick row, so 12 pick rows reserve 12
            // INV_TRANS numbers; without picks, PrepareInvTranCount is used, and 0 reserves
            // nothing.
            if (picks != null && picks.Count > 0)
            {
                nextNumProvide.IsEnable = true;
                nextNumProvide.PreGenNumber(NextNumGenService.INV_TRANS, picks.Count);
            }
            else
            {
                if (this.PrepareInvTranCount > 0)
                {
                    nextNumProvide.IsEnable = true;
                    nextNumProvide.PreGenNumber(NextNumGenService.INV_TRANS, PrepareInvTranCount);
                }
            }
        }

        private void PrepareSkuInfo()
        {
            if (picks != null && picks.Count > 0)
            {
                // Only the first pick's owner is cached, and the SKU ids of every pick are passed
                // under that one owner.
                string skuOwnerId = picks.First().SKU_OWNER_ID;
                // Distinct drops repeats, so 5 pick rows for 2 SKUs cache 2 SKU ids.
                string[] skuIds = picks.Select(n => n.SKU_ID).Distinct().ToArray();
                ownerData.AddOwners(new string[] { skuOwnerId }, false);
                ownerData.CacheOutboundOwnerInfos(skuOwnerId);
                ownerData.CacheOutboundSkuInfos(skuOwnerId, skuIds);
            }
        }

        private void FillData()
        {
            // With picks, the plain details are left out of the first Fill, and the picks are
            // grouped by order and filled together with the line-id details and lot attributes.
            // Otherwise the plain details go in and the picks are filled with lot attributes.
            if (picks != null && picks.Count > 0)
            {
                relatedData.Fill(this.orderIds, this.orders, this.orderProcess, this.process, null, this.parters, this.transports,
                    this.udfs, this.stockupDetails, this.equipmentDetails, null, null, lineIds, null, null, null, null);
                var pickDetails = picks.GroupBy(n => n.SHIPPING_ORDER_ID);
                relatedData.Fill(pickDetails, detailWithLineIds, lotAttrs);
            }
            else
            {
                relatedData.Fill(this.orderIds, this.orders, this.orderProcess, this.process, this.details, this.parters,
                    this.transports, this.udfs, this.stockupDetails, this.equipmentDetails, this.picks,
                    null, lineIds, null, null, null, null);
                // The status filter runs only on this branch, that is, only when Init got no
                // picks.
                if (pickStatus.HasValue)
                    relatedData.FilterPicks(this.orderIds, this.picks, pickStatus.Value);
                relatedData.Fill(this.picks, lotAttrs);
            }

        }

        public void SetPickStatus(int status)
        {
            this.pickStatus = status;
        }

        /// <summary>
        /// If several rows share the order id, the first one in list order is returned.
        /// </summary>
        public shipping_order GetOrder()
        {
            if (orders == null || string.IsNullOrEmpty(currOrderId)) return null;
            return orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == currOrderId);
        }

        public shipping_process GetOrderProcess()
        {
            if (orderProcess == null || string.IsNullOrEmpty(currOrderId)) return null;
            return orderProcess.FirstOrDefault(n => n.ORDER_ID == currOrderId);
        }

        public List<shipping_process_list> GetProcess()
        {
            if (process == null || string.IsNullOrEmpty(currOrderId)) return null;
            // List getters return a new list, which is empty when no row has the current order id.
            return process.Where(n => n.ORDER_ID == currOrderId).ToList();
        }

        public shipping_udf GetOrderUdf()
        {
            if (udfs == null || string.IsNullOrEmpty(currOrderId)) return null;
            return udfs.FirstOrDefault(n => n.SHIPPING_ORDER_ID == currOrderId);
        }

        public shipping_transport GetTransport()
        {
            if (transports == null || string.IsNullOrEmpty(currOrderId)) return null;
            return transports.FirstOrDefault(n => n.SHIPPING_ORDER_ID == currOrderId);
        }

        public shipping_trade_partner GetPartner()
        {
            if (parters == null || string.IsNullOrEmpty(currOrderId)) return null;
            return parters.FirstOrDefault(n => n.SHIPPING_ORDER_ID == currOrderId);
        }

        public List<shipping_order_detail> GetDetails()
        {
            if (details == null || string.IsNullOrEmpty(currOrderId)) return null;
            return details.Where(n => n.SHIPPING_ORDER_ID == currOrderId).ToList();
        }

        public List<shipping_order_detail> GetDetailWithLineIds()
        {
            if (detailWithLineIds == null || string.IsNullOrEmpty(currOrderId)) return null;
            return detailWithLineIds.Where(n => n.SHIPPING_ORDER_ID == currOrderId).ToList();
        }

        public List<shipping_pick_detail> GetPickDetails()
        {
            if (picks == null || string.IsNullOrEmpty(currOrderId)) return null;
            return picks.Where(n => n.SHIPPING_ORDER_ID == currOrderId).ToList();
        }

        /// <summary>
        /// Unlike the other getters, this one ignores the current order and filters by lot id; a
        /// null or empty lotIds gives null, not an empty list.
        /// </summary>
        public List<lot_attribute> GetLots(List<string> lotIds)
        {
            if (lotAttrs == null || lotIds == null || lotIds.Count == 0) return null;
            return lotAttrs.Where(n => lotIds.Contains(n.LOT)).ToList();
        }

        public List<shipping_equipment_detail> GetEquipmentDetails()
        {
            if (equipmentDetails == null || string.IsNullOrEmpty(currOrderId)) return null;
            return equipmentDetails.Where(n => n.SHIPPING_ORDER_ID == currOrderId).ToList();
        }
    }
}
