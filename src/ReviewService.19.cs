/*
 * Supports the review step for picked outbound orders in this part of ReviewService. The two query
 * methods turn a scanned code into a SKU id, first through the barcode table and then through the
 * SKU table. They then match that id against shipping detail or pick list rows, where LOT_ATTR01
 * holds the suit (BOM) SKU that a component line belongs to. One method counts complete suits from
 * reviewed component quantities, and the other reports whether listed suit lines are still
 * under-reviewed. The batch methods call CheckBatchReview, ExecSavePackDetail and OnekeyReview in
 * that order, feeding OnekeyReview the carton number from the packing step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models.Custom;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Configuration;
using SCM.WMS7.DTO.Other;
using Microsoft.EntityFrameworkCore;
using SCM.Contract.Configration;
using SCM.Contract.Cloud;
using SCM.Contract.Log;
using SCM.Contract.WebWork;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.Contract.WebWork.IService;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.IService;
using HelperCenter.CMnFun;
using AutoMapper;
using MySqlConnector;
namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {
        /// <summary>
        /// Counts how many complete suits of the scanned code have been reviewed across the given
        /// orders. Orders must be picked, part reviewed or reviewed. Each component's reviewed
        /// quantity on the pick list is divided by its BOM quantity.
        /// </summary>
        public decimal GetSuitCodeCompositeCompleteQTY(List<string> orderIDs, string skuBarCode)
        {
            // Every exception in the body is logged and replaced by the single Outbound_001203
            // error, including the business errors thrown below and division by a zero BOM
            // quantity. Callers therefore never see the more specific messages.
            try
            {
                CrudRepositoryBase repo = _unity.Resolve<CrudRepositoryBase>();

                List<shipping_order> myOrderList = repo.GetByQuery<shipping_order>(n => orderIDs.Contains(n.SHIPPING_ORDER_ID) && (n.ORDER_STATUS_SC == OrderStatus.Picked || n.ORDER_STATUS_SC == OrderStatus.PartReviewed || n.ORDER_STATUS_SC == OrderStatus.Reviewed));

                if (myOrderList.Count == 0) throw new BusinessException(C.R("Outbound_000060"));

                List<string> skuOwnerIds = myOrderList.Select(n => n.SKU_OWNER_ID).Distinct().ToList();
                List<string> ownewIds = myOrderList.Select(n => n.OWNER_ID).Distinct().ToList();
                List<string> orderPickedIds = myOrderList.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();

                //2、订单明细
                List<string> skuIdList = new List<string>();
                List<sku_barcode> barcodeList = new List<sku_barcode>();
                if (skuOwnerIds.Count > 0)
                {
                    // A barcode row matches when the scanned value equals its SKU id or any of the
                    // five user-defined fields. Several rows may match, so every distinct SKU id
                    // is kept.
                    barcodeList = repo.GetByQuery<sku_barcode>(q => skuOwnerIds.Contains(q.OWNER_ID) && (q.SKU_ID == skuBarCode || q.B_UDF1 == skuBarCode || q.B_UDF2 == skuBarCode || q.B_UDF3 == skuBarCode || q.B_UDF4 == skuBarCode || q.B_UDF5 == skuBarCode));
                }
                if (barcodeList.Count>0)
                {
                    skuIdList = barcodeList.Select(s => s.SKU_ID).Distinct().ToList();
                }
                else
                {
                    // Used only when no barcode row matched: compares the SKU id or E_ID directly
                    // and keeps only the first SKU found.
                    sku _sku = repo.GetByQuery<sku>(q => skuOwnerIds.Contains(q.OWNER_ID) && (q.SKU_ID == skuBarCode || q.E_ID == skuBarCode)).FirstOrDefault();
                    if (_sku != null)
                    {
                        skuIdList.Add(_sku.SKU_ID);
                    }
                }
                // Rows whose LOT_ATTR01 equals their own SKU_ID are excluded, which leaves lines
                // that carry a different parent SKU in LOT_ATTR01.
                List<v_shipping_pick_list> orderQueryDet = repo.GetByQuery<v_shipping_pick_list>(q => orderPickedIds.Contains(q.SHIPPING_ORDER_ID)
                        && ownewIds.Contains(q.OWNER_ID)
                        && skuIdList.Contains(q.LOT_ATTR01)
                        && (q.ORDER_STATUS_SC == OrderStatus.Picked || q.ORDER_STATUS_SC == OrderStatus.PartReviewed || q.ORDER_STATUS_SC == OrderStatus.Reviewed)
                        && q.LOT_ATTR01 != q.SKU_ID);

                if (orderQueryDet == null || !orderQueryDet.Any()) { throw new BusinessException(string.Format(C.R("Outbound_001198"),skuBarCode, string.Join(",", orderPickedIds))); }

                // BOM headers are read only for the owner of the first pick row.
                List<bom> boms = repo.GetByQuery<bom>(q => q.OWNER_ID == orderQueryDet.First().OWNER_ID && skuIdList.Contains(q.SKU_ID));
                List<string> suitSku = boms.Select(s => s.SKU_ID).ToList();
                // The first row whose LOT_ATTR01 has a BOM header decides which suit is counted.
                // If no row has one, FirstOrDefault yields null, the dereference throws and the
                // call ends in the generic error.
                string skuId = orderQueryDet.FirstOrDefault(n => suitSku.Contains(n.LOT_ATTR01)).LOT_ATTR01;
                v_shipping_pick_list randomPickDetail = orderQueryDet.First(p => p.LOT_ATTR01 == skuId);
                List<bom_detail> boms2 = repo.GetByQuery<bom_detail>(q => q.OWNER_ID == randomPickDetail.OWNER_ID && q.SKU_ID == randomPickDetail.LOT_ATTR01);
                List<decimal> scanSuitCont = new List<decimal>();
                foreach (bom_detail item in boms2)
                {
                    // Each component gives one ratio, e.g. 6 reviewed with a BOM quantity of 2
                    // gives 3. First requires a pick row for every BOM component, otherwise the
                    // call ends in the generic error.
                    decimal QTY = orderQueryDet.First(f => f.LOT_ATTR01 == item.SKU_ID && f.SKU_ID == item.COMPONENT_SKU_ID).REVIEWED_QTY / item.BOM_QTY;

                    scanSuitCont.Add(QTY);
                }
                if (scanSuitCont.Count > 0)
                {
                    // A kit is complete only as far as its scarcest component allows, so the
                    // smallest ratio wins: ratios of 3.5 and 2 give 2. The result is rounded down,
                    // so partial kits are not counted.
                    return Math.Floor(scanSuitCont.Min());
                }
            }
            catch (Exception ex)
            {
                LogEx.LogError(DateTime.Now.ToString()+ "Reviewservice-GetSuitCodeCompositeCompleteQTY--" + ex.Message);
                throw new BusinessException(C.R("Outbound_001203"));
            }
            // Reached only when the chosen suit has no BOM detail rows.
            return 0;
        }
        /// <summary>
        /// Returns true when any detail row for the scanned SKU, matched as SKU_ID or LOT_ATTR01,
        /// has a SKU_ID among the suit codes and less reviewed than picked plus shipped. For
        /// example, picked 3, shipped 0 and reviewed 2 gives true. Unlike the count above, reviewed
        /// orders are left out and missing orders return false instead of throwing.
        /// </summary>
        public bool IsHaveSuitCode(List<string> orderIDs, string skuBarCode, string suitCodes)
        {
            string _skuId = string.Empty;
            CrudRepositoryBase repo = _unity.Resolve<CrudRepositoryBase>();

            List<shipping_order> orders = repo.GetByQuery<shipping_order>(n => orderIDs.Contains(n.SHIPPING_ORDER_ID)
                && (n.ORDER_STATUS_SC == OrderStatus.Picked || n.ORDER_STATUS_SC == OrderStatus.PartReviewed), true, false);
            if (orders.Count == 0) return false;

            List<string> skuOwnerIds = orders.Select(n => n.SKU_OWNER_ID).Distinct().ToList();
            List<string> ownewIds = orders.Select(n => n.OWNER_ID).Distinct().ToList();
            List<string> orderPickedIds = orders.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();

            if (skuOwnerIds.Count > 0)
            {
                // Only the first distinct SKU id is used. The SKU-table fallback below compares
                // SKU_ID only, not E_ID.
                _skuId = repo.GetByQuery<sku_barcode>(q => skuOwnerIds.Contains(q.OWNER_ID) && (q.SKU_ID == skuBarCode || q.B_UDF1 == skuBarCode || q.B_UDF2 == skuBarCode || q.B_UDF3 == skuBarCode || q.B_UDF4 == skuBarCode || q.B_UDF5 == skuBarCode), true, false)
                    .Select(s => s.SKU_ID)
                    .Distinct()
                    .FirstOrDefault();
                if (string.IsNullOrEmpty(_skuId))
                {
                    sku _sku = repo.GetByQuery<sku>(q => skuOwnerIds.Contains(q.OWNER_ID) && q.SKU_ID == skuBarCode, true, false).FirstOrDefault();
                    if (_sku != null)
                    {
                        _skuId = _sku.SKU_ID;
                    }
                }
            }

            List<v_shipping_detail_list> orderDetailList = repo.GetByQuery<v_shipping_detail_list>(q => orderPickedIds.Contains(q.SHIPPING_ORDER_ID)
                    && ownewIds.Contains(q.OWNER_ID)
                    && (q.SKU_ID == _skuId || q.LOT_ATTR01 == _skuId)
                    && (q.ORDER_STATUS_SC == OrderStatus.Picked || q.ORDER_STATUS_SC == OrderStatus.PartReviewed));
            List<string> mainCodeList = new List<string>();
            // Splitting drops empty entries, so "A,,B" yields A and B, while a value without a
            // comma is used whole.
            if (suitCodes.Contains(","))
            {
                mainCodeList = suitCodes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            else 
            {
                mainCodeList.Add(suitCodes);
            }
            // A null REVIEWED_QTY counts as zero.
            if (orderDetailList.Where(w => mainCodeList.Contains(w.SKU_ID)).Any(a => ((a.REVIEWED_QTY ?? 0) < (a.PICKED_QTY + a.SHIPPED_QTY))))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 检查是否存在套装编码
        /// </summary>
        private void CheckScanSuitCode(List<v_shipping_detail_list> orderDetailList,string skuId)
        {
            // Throws when no detail row has this SKU id in LOT_ATTR01, with the SKU id in the
            // message.
            if (!orderDetailList.Any(p => p.LOT_ATTR01 == skuId))
            {
                throw new BusinessException(string.Format(C.R("Outbound_001204"), skuId));
            }
        }
        /// <summary>
        /// 一键核单
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <returns></returns>
        public List<SyncResult> AutoReview(List<string> shippingOrderIds)
        {
            // Holds one result per input id, in input order. Duplicate ids are not removed, so
            // each one is processed again.
            List<SyncResult> syncResults = new List<SyncResult>();
            foreach (string shippingOrderId in shippingOrderIds)
            {
                // Each order is checked, packed and reviewed on its own. A failure is recorded as
                // N with its message and the loop moves on to the next order.
                try
                {
                    CheckBatchReview(new List<string>() { shippingOrderId });
                    // The carton number returned by packing is passed to the review call.
                    ShippingPackingDetailEditDTO packing = ExecSavePackDetail(shippingOrderId, "");
                    WebApiResult webApiResult = OnekeyReview(shippingOrderId, packing.CARTON_NO, null, null);
                    syncResults.Add(new SyncResult() { IS_OK = webApiResult.EXEC_RESULT, ERROR_MSG = webApiResult.ERROR_MSG });
                }
                catch (Exception ex)
                {
                    syncResults.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                    continue;
                }
            }
            return syncResults;
        }

        /// <summary>
        /// 批量核单
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <returns></returns>
        public WebApiResult BatchReview(List<string> shippingOrderIds)
        {
            try
            {
                List<string> shippingOrderNoListFail = new List<string>();
                string msg = string.Empty;
                // Duplicates are removed and then the whole list is checked at once, so a check
                // failure for any order stops the batch before anything is packed.
                shippingOrderIds = shippingOrderIds.Distinct().ToList();
                CheckBatchReview(shippingOrderIds);
                foreach (string shippingOrderId in shippingOrderIds)
                {
                    ShippingPackingDetailEditDTO packing = ExecSavePackDetail(shippingOrderId, "");
                    WebApiResult webApiResult = OnekeyReview(shippingOrderId, packing.CARTON_NO, null, null);
                    // Failed orders are collected, but only the last error message is kept for the
                    // combined message.
                    if (webApiResult.EXEC_RESULT == "N")
                    {
                        shippingOrderNoListFail.Add(shippingOrderId);
                        msg = webApiResult.ERROR_MSG;
                    }

                }
                if (shippingOrderNoListFail.Any())
                {
                    return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("Outbound_001205"), string.Join(",", shippingOrderNoListFail), msg) };
                }
            }
            catch (Exception ex)
            {
                // An exception from the check or from any order ends the batch with that
                // exception's message. This method does nothing to undo orders handled earlier in
                // the loop.
                return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = ex.Message };
            }
            // Returned only when every order's review reported success.
            return new WebApiResult() { EXEC_RESULT = "Y", ERROR_MSG = C.R("Outbound_001206") };
        }

    }
}
