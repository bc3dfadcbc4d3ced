/*
 * Handles one shipping order's box merge: it cancels the merge by deleting its packing rows and
 * pallet plan, works out a SKU's pallet quantity and totals packing gross weight. The order-based
 * calls start with SetParam(orderId), which resets state and loads the order. The other setters
 * feed pick data, owner info and the pack service that later steps read from shared fields.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingGroupSupportService:IShippingGroupSupportService
    {
        /// <summary>
        /// 取消订单合箱，删除装箱数据及托盘计划
        /// </summary>
        public void CancelMerge()
        {
            // When no packing exists for the order, nothing is deleted and no commit is made, so
            // the pallet plan is kept.
            shipping_packing packing = _crud.Get<shipping_packing>(n => n.SHIPPING_ORDER_ID == _orderId, false);
            if (packing != null)
            {
                // Child rows are deleted before their parent packing, list rows first and then
                // detail rows.
                _crud.BatchDelete<shipping_packing_detail_list>(n => n.SHIPPING_PACKING_ID == packing.SHIPPING_PACKING_ID);
                _crud.BatchDelete<shipping_packing_detail>(n => n.SHIPPING_PACKING_ID == packing.SHIPPING_PACKING_ID);
                _crud.Delete<shipping_packing>(packing);
                shipping_pallet_plan palletPlanModel = _crud.Get<shipping_pallet_plan>(n => n.SHIPPING_PLAN_ID==_orderId, false);
                if (palletPlanModel != null)
                {
                    _crud.Delete<shipping_pallet_plan>(palletPlanModel);
                }
                // All the deletes take effect together in this single commit.
                _unitofWork.Commit(true);
            }
        }

        /// <summary>
        /// 重新执行订单合箱
        /// </summary>
        public void ResetMerge()
        {
            ExceuteMerge();
        }
        public void SetParam(string orderId, shipping_order order = null)
        {
            // Reset runs first so that state from a previous order does not carry over.
            Reset();
            _orderId = orderId;
            if (order == null)
            {
                _order = _crud.GetByID<shipping_order>(_orderId);
            }
            else
            {
                _order = order;
            }
        }
        /// <summary>
        /// This overload does not call Reset and only stores the values it is given.
        /// </summary>
        public void SetParam(shipping_udf orderUdf, List<shipping_pick_detail> pickDetails)
        {
            _shippingUdf = orderUdf;
            _pickDetails = pickDetails;
        }
        public void SetOwnerInfo(CacheOwnerInfo ownerInfo)
        {
            _ownerInfo = ownerInfo;
        }
        public void SetPackService(ISkuPackService skuPackService)
        {
            _skuPackService = skuPackService;
        }
        public decimal GetSkuPalletQty(string orderId, string skuId)
        {
            decimal res = 0;
            // Any failed check or lookup in this block is logged at debug level, and the method
            // returns 0 instead of throwing.
            try
            {
                SetParam(orderId);
                CheckExist();
                CheckStatus();
                _shippingTransport = _crud.GetByID<shipping_transport>(orderId);
                CheckTransportMode();
                CheckOwner();
                CheckRule();
                CheckStratery();
                BuildEditOrder();
                // The SKU is stored only after the order checks and the edit order build have run,
                // ahead of the two container setup calls.
                _skuId = skuId;
                SetTransportContainer();

                SetSkuContainerRuleDetail();

                sku_container_rule_detail detailModel = new sku_container_rule_detail();
                _skuContainerDetail.TryGetValue(_skuId, out detailModel);
                // A quantity is given only when the SKU maps to a container of type "Special".
                // Every other case returns 0.
                if (!string.IsNullOrEmpty(detailModel.CONTAINER_ID) && detailModel.CONTAINER_TYPE == "Special")
                {
                    // The ?? applies to the product, so either quantity being null gives 0. For
                    // example, bottoming 5 times heap-plate 4 gives 20.
                    res = detailModel.BOTTOMING_QTY * detailModel.HEAPPLATE_QTY??0;
                }
            }
            catch (Exception ex)
            {
                LogEx.LogDebug(ex.Message);
            }
            return res;
        }
        private void CheckMixContainer(container containerModel)
        {
            if (containerModel.CONTAINER_TYPE == "Special")
            {
                // The error message includes the container ID.
                throw new BusinessException(C.R("托盘" + containerModel.CONTAINER_ID + ",专用托盘不允许混托"));
            }
        }
        private void GetPackingDetailGrsWeight(List<ShippingPackingDetailListEditDTO> packingDetailList, ShippingPackingDetailEditDTO packingDetail)
        {
            // The total is rebuilt from zero on each call, so calling it again does not
            // double-count.
            packingDetail.GROSS_WGT = 0;
            decimal tareWgt = 0;

            foreach (ShippingPackingDetailListEditDTO packingDetailList_row in packingDetailList)
            {
                _skuPackService.SetData(packingDetailList_row.OWNER_ID, packingDetailList_row.SKU_ID);
                pack_detail packDetailModel = _skuPackService.GetPackDetail("3");
                // A missing or non-numeric SPDL_UDF2 parses as 0, so that row adds nothing.
                decimal.TryParse(packingDetailList_row.SPDL_UDF2, out tareWgt);
                // For example, SPDL_UDF2 "12" with TARE 0.5 and PACK_QTY 6 adds 1. A null factor
                // makes that row add 0.
                packingDetail.GROSS_WGT = packingDetail.GROSS_WGT + (tareWgt * packDetailModel.TARE / packingDetailList_row.PACK_QTY).GetValueOrDefault();
            }
            container containerModel = _containers.FirstOrDefault(p => p.CONTAINER_ID == packingDetail.CONTAINER_ID);
            if (containerModel != null)
            {
                // The matched container's CONTAINER_WEIGHT_LIMIT is added to the rows' sum. If no
                // container matches, nothing is added.
                packingDetail.GROSS_WGT = packingDetail.GROSS_WGT + containerModel.CONTAINER_WEIGHT_LIMIT.GetValueOrDefault();
            }
        }
    }
}
