/*
 * Maps a scanned SKU barcode to the SKU IDs that actually appear on a given warehouse document
 * such as a receipt, QC order, shipping order, wave, move, transfer, count, container or load.
 * Callers with a raw barcode go through GetSkuIDByOrderSkuBarcode or
 * CovnertBarcodeToSkuIdByOrderType, which first turn the barcode into candidate SKU IDs for the
 * owner and then keep only those present on the document's detail lines. Each method uses the work
 * context it is given, or obtains one from UnityTool when none is passed. GetSkuDataByOrderID
 * handles a single document and insists on exactly one matching SKU, while GetSkuDataByOrderList
 * accepts several documents and returns every match.
 */
using Dapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.WMS7.IService.Business;
using SCM.Contract.WMS7.IService.Business.Other;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Business;
using SCM.WMS7.Service.Business.Other;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        #region 订单关联标识
        /// <summary>
        /// 根据订单获取skuID
        /// </summary>
        /// <param name="ordertype"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private static string GetSkuDataByOrderID(string ordertype, string id, List<string> skuids, IWmsWorkContext unity = default, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // A default context means the caller supplied none, so one is built from the warehouse
            // config; wh is passed by ref to that call.
            if (unity == default)
                unity = UnityTool.GetUnityContainer(ref wh);
            var cruded = unity.Resolve<CrudRepositoryBase>();
            // Verdict flag read after the switch: -1 means no verdict, 1 means no matching SKU, 2
            // means more than one. An unrecognised ordertype leaves it at -1, so the method
            // returns an empty string instead of throwing.
            int winformGetTypeValue = -1;
            switch (ordertype)
            {
                case "IN":
                    // Keeps only receipt lines whose SKU is one of the candidates, and Distinct
                    // makes repeated lines for one SKU count once. Example: candidates {A,B} with
                    // receipt lines A, A, C give [A], so A is returned; lines A and B give two
                    // SKUs and the barcode is rejected as ambiguous.
                    List<string> pskuids1 = cruded.GetQueryableByQuery<receipt_detail>(q => q.RECEIPT_ID == id && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids1.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else if (pskuids1.Count > 1)//根据barcode只能获取到一条skuid数据
                    {
                        winformGetTypeValue = 2;
                    }
                    else
                    {
                        return pskuids1.FirstOrDefault();
                    }
                    break;
                case "QA":
                    // The id may be either a QC order id or the receipt id the QC lines point to,
                    // so a receipt number also works for QA.
                    List<string> pskuids2 = cruded.GetQueryableByQuery<qc_detail>(q => (q.QC_ID == id || q.RECEIPT_ID == id) && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids2.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else if (pskuids2.Count > 1)//根据barcode只能获取到一条skuid数据
                    {
                        winformGetTypeValue = 2;
                    }
                    else
                    {
                        return pskuids2.FirstOrDefault();
                    }
                    break;
                case "OT":
                    List<string> pskuids3 = cruded.GetQueryableByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == id && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    // When the shipping order's own lines hold no candidate SKU, the pick detail
                    // lines of the same order are tried before giving up.
                    if (pskuids3.Count == 0)
                    {
                        pskuids3 = cruded.GetQueryableByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == id && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    }
                    // This check runs on whichever list survived the fallback, so a miss is
                    // reported only when neither order lines nor pick lines match.
                    if (pskuids3.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else if (pskuids3.Count > 1)//根据barcode只能获取到一条skuid数据
                    {
                        winformGetTypeValue = 2;
                    }
                    else
                    {
                        return pskuids3.FirstOrDefault();
                    }
                    break;
                case "WAVE":
                    // A wave has no SKU lines of its own here, so its shipping order ids are
                    // collected first and the SKU match is made against those orders' detail
                    // lines.
                    List<string> shippingorderids = cruded.GetQueryableByQuery<wave_detail>(q => q.WAVE_ID == id).Select(s => s.SHIPPING_ORDER_ID).ToList();
                    List<string> pskuids4 = cruded.GetQueryableByQuery<shipping_order_detail>(q => shippingorderids.Contains(q.SHIPPING_ORDER_ID) && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids4.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else if (pskuids4.Count > 1)//根据barcode只能获取到一条skuid数据
                    {
                        winformGetTypeValue = 2;
                    }
                    else
                    {
                        return pskuids4.FirstOrDefault();
                    }
                    break;
                case "MOVE":
                    List<string> pskuids5 = cruded.GetQueryableByQuery<inv_move_detail>(q => q.MOVE_ID == id && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids5.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else if (pskuids5.Count > 1)//根据barcode只能获取到一条skuid数据
                    {
                        winformGetTypeValue = 2;
                    }
                    else
                    {
                        return pskuids5.FirstOrDefault();
                    }
                    break;
                case "TR":
                    List<string> pskuids6 = cruded.GetQueryableByQuery<inv_transfer_detail>(q => q.TRANSFER_ID == id && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids6.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else if (pskuids6.Count > 1)//根据barcode只能获取到一条skuid数据
                    {
                        winformGetTypeValue = 2;
                    }
                    else
                    {
                        return pskuids6.FirstOrDefault();
                    }
                    break;
                case "OTR":
                    List<string> pskuids7 = cruded.GetQueryableByQuery<inv_otransfer_detail>(q => q.OTRANSFER_ID == id && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids7.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else if (pskuids7.Count > 1)//根据barcode只能获取到一条skuid数据
                    {
                        winformGetTypeValue = 2;
                    }
                    else
                    {
                        return pskuids7.FirstOrDefault();
                    }
                    break;
                case "COUNT":
                    List<string> pskuids8 = cruded.GetQueryableByQuery<inv_count_detail>(q => q.INVCOUNT_ID == id && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids8.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else if (pskuids8.Count > 1)//根据barcode只能获取到一条skuid数据
                    {
                        winformGetTypeValue = 2;
                    }
                    else
                    {
                        return pskuids8.FirstOrDefault();
                    }
                    break;
                case "CONTAINER":
                    List<string> pskuids9 = cruded.GetQueryableByQuery<shipping_container_detail>(q => q.SHIPPING_CONTAINER_ID == id && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids9.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else if (pskuids9.Count > 1)//根据barcode只能获取到一条skuid数据
                    {
                        winformGetTypeValue = 2;
                    }
                    else
                    {
                        return pskuids9.FirstOrDefault();
                    }
                    break;
                case "LOAD":
                    List<string> pskuids10 = cruded.GetQueryableByQuery<load_order_detail>(q => q.LOAD_ID == id && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids10.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else if (pskuids10.Count > 1)//根据barcode只能获取到一条skuid数据
                    {
                        winformGetTypeValue = 2;
                    }
                    else
                    {
                        return pskuids10.FirstOrDefault();
                    }
                    break;
                default:
                    break;
            }

            // The errors are raised once after the switch rather than inside each case, so every
            // document type reports a miss or an ambiguity with the same two messages.
            if (winformGetTypeValue == 1)
            {
                throw new BusinessException(C.R("Common_000031"));
            }
            else if (winformGetTypeValue == 2)
            {
                throw new BusinessException(C.R("Common_000032"));
            }

            // Reached only when ordertype matched no case, because every matched case either
            // returns or sets the flag to 1 or 2 and throws above.
            return string.Empty;
        }
        /// <summary>
        /// 根据订单条码获取skuid
        /// </summary>
        /// <returns></returns>
        public static List<string> GetSkuIDByOrderSkuBarcode(string ordertype, string ids, string ownerid, string skuid, IWmsWorkContext unity = default, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // Both inputs are checked before any context is created or any query runs.
            if (string.IsNullOrEmpty(ids))
            {
                throw new BusinessException(C.R("Common_000033"));
            }
            if (string.IsNullOrEmpty(skuid))
            {
                throw new BusinessException(C.R("Common_000029"));
            }

            if (unity == default)
                unity = UnityTool.GetUnityContainer(ref wh);
            // The barcode is resolved per owner into a list of candidate SKU IDs. Those candidates
            // are then narrowed to the SKUs present on the documents. The id string is split on
            // commas with empty entries dropped, so "R1,,R2," becomes [R1, R2].
            List<string> skuids = GetSkuIDBySkuBarcode(ownerid, skuid, unity);
            return GetSkuDataByOrderList(ordertype, ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(), skuids, unity);
        }
        /// <summary>
        /// 根据订单条码获取skuid
        /// </summary>
        /// <param name="ordertype"></param>
        /// <param name="ids"></param>
        /// <param name="skuids"></param>
        /// <returns></returns>
        public static List<string> GetSkuDataByOrderList(string ordertype, List<string> ids, List<string> skuids, IWmsWorkContext unity = default, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            if (unity == default)
                unity = UnityTool.GetUnityContainer(ref wh);
            // Unlike the single-document lookup, this version has no ambiguity error: every
            // distinct matching SKU is returned, and only an empty result is treated as a failure.
            var cruded = unity.Resolve<CrudRepositoryBase>();
            // Only the values -1 and 1 are used here. -1 survives only for an unrecognised
            // ordertype, which yields an empty list.
            int winformGetTypeValue = -1;
            switch (ordertype)
            {
                case "IN":
                    // GetByQuery returns a materialised list (the wave case assigns it to
                    // List<wave_detail>), so the full detail rows are loaded and the SKU
                    // projection and Distinct run in memory. Receipts match on either the internal
                    // receipt id or the external receipt id, so callers may pass either kind of
                    // number.
                    List<string> pskuids1 = cruded.GetByQuery<receipt_detail>(q => (ids.Contains(q.RECEIPT_ID) || ids.Contains(q.EXTERNAL_RECEIPT_ID)) && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids1.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else
                    {
                        return pskuids1;
                    }
                    break;
                case "QA":
                    // As in the single-document lookup, QA accepts either QC order ids or receipt
                    // ids.
                    List<string> pskuids2 = cruded.GetByQuery<qc_detail>(q => (ids.Contains(q.QC_ID) || ids.Contains(q.RECEIPT_ID)) && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids2.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else
                    {
                        return pskuids2;
                    }
                    break;
                case "OT":
                    // Shipping orders match on the internal id or the external order id. This list
                    // version has no fallback to pick details, unlike the single-document lookup.
                    List<string> pskuids3 = cruded.GetByQuery<shipping_order_detail>(q => (ids.Contains(q.SHIPPING_ORDER_ID) || ids.Contains(q.EXTERNAL_ORDER_ID)) && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids3.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else
                    {
                        return pskuids3;
                    }
                    break;
                case "WAVE":
                    List<string> waveids = ids;
                    // All wave lines for all requested waves are loaded, and their shipping order
                    // ids become the filter for the detail query below. A shipping order that
                    // appears in several waves is listed more than once, which does not change the
                    // Contains test.
                    List<wave_detail> waves = cruded.GetByQuery<wave_detail>(q => waveids.Contains(q.WAVE_ID));
                    List<string> shippingorderids = waves.Select(s => s.SHIPPING_ORDER_ID).ToList();
                    // Distinct merges SKUs shared by several orders in the waves. Example: orders
                    // O1 with lines A, B and O2 with line A, with candidates {A}, give [A].
                    List<string> pskuids4 = cruded.GetByQuery<shipping_order_detail>(q => shippingorderids.Contains(q.SHIPPING_ORDER_ID) && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids4.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else
                    {
                        return pskuids4;
                    }
                    break;
                case "MOVE":
                    List<string> pskuids5 = cruded.GetByQuery<inv_move_detail>(q => ids.Contains(q.MOVE_ID) && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids5.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else
                    {
                        return pskuids5;
                    }
                    break;
                case "TR":
                    List<string> pskuids6 = cruded.GetByQuery<inv_transfer_detail>(q => ids.Contains(q.TRANSFER_ID) && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids6.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else
                    {
                        return pskuids6;
                    }
                    break;
                case "OTR":
                    List<string> pskuids7 = cruded.GetByQuery<inv_otransfer_detail>(q => ids.Contains(q.OTRANSFER_ID) && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids7.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else
                    {
                        return pskuids7;
                    }
                    break;
                case "COUNT":
                    List<string> pskuids8 = cruded.GetByQuery<inv_count_detail>(q => ids.Contains(q.INVCOUNT_ID) && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids8.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else
                    {
                        return pskuids8;
                    }
                    break;
                case "CONTAINER":
                    List<string> pskuids9 = cruded.GetByQuery<shipping_container_detail>(q => ids.Contains(q.SHIPPING_CONTAINER_ID) && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids9.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else
                    {
                        return pskuids9;
                    }
                    break;
                case "LOAD":
                    List<string> pskuids10 = cruded.GetByQuery<load_order_detail>(q => ids.Contains(q.LOAD_ID) && skuids.Contains(q.SKU_ID)).Select(s => s.SKU_ID).Distinct().ToList();
                    if (pskuids10.Count == 0)
                    {
                        winformGetTypeValue = 1;
                    }
                    else
                    {
                        return pskuids10;
                    }
                    break;
                default:
                    break;
            }
            // A document type that was recognised but has no matching line fails here. The
            // returned empty list below is reached only for unknown types.
            if (winformGetTypeValue == 1)
            {
                throw new BusinessException(C.R("Common_000031"));
            }
            return new List<string>();
        }
        /// <summary>
        /// 根据不用类型单据ID、条码转换SKUID
        /// </summary> 
        /// <returns></returns>
        public static List<string> CovnertBarcodeToSkuIdByOrderType(ConvertBarcodeToSkuIdParam param, IWmsWorkContext unity)
        {
            // The order type is checked before the barcode, so a request missing both reports the
            // missing type.
            if (string.IsNullOrEmpty(param.OrderType))
            {
                throw new BusinessException(C.R("Common_000034"));
            }
            if (string.IsNullOrEmpty(param.Barcode))
            {
                throw new BusinessException(C.R("Common_000029"));
            }
            // Candidate SKU IDs come from the barcode and owner before any document is consulted.
            List<string> skuids = GetSkuIDBySkuBarcode(param.OwnerId, param.Barcode, unity);
            // A null OrderIds is replaced by an empty list, so the call always receives a list.
            // The LPN and target LPN ids from the parameter are passed along with the candidates
            // and the context.
            return GetSkuDataByOrderList(param.OrderType, skuids, param.OrderIds != null ? param.OrderIds : new List<string>(), param.LpnId, param.ToLpnId, unity);
        }
        #endregion
    }
}
