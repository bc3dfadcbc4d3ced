/*
 * Finds the receipt lines that a scanned case number or product barcode belongs to, starting from
 * a shipping order, and fills in their lot attributes and pack names. QueryReceiptDetailByCaseId
 * gets the shipping-order lines for the scanned SKU. It follows a line's buyer PO, or the order's
 * EXTERNAL_ORDER_ID2, to an open receipt, then narrows that receipt's details through either the
 * case's LPN record or a barcode search. SetDataPackName and SetDetailLot then change the returned
 * DTOs in place. A missing order, receipt or matching line ends in a BusinessException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.WebWork;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.CustomsDeclaration;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework.Abstract;
using Quantum.Framework;
using SCM.DSM.Contract.WMS7;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using System.Globalization;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using Dapper;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Other.CommonOperation;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService
    {



        public List<ReceiptDetailQueryDTO> QueryReceiptDetailByCaseId(string ShippOrderId, string ExterOrderId, string CaseId, WHConfigQueryDTO wh)
        {
            // The container is built from the warehouse config passed by ref, and every service
            // and the repository below are resolved from it, so all lookups share that container's
            // configuration.
            var _unity = UnityTool.GetUnityContainer(ref wh);
            var receiptService = _unity.Resolve<IReceiptService>();
            var crud = _unity.Resolve<CrudRepositoryBase>();
      
            var invLpnDetailService = _unity.Resolve<IInvLpnDetailService>();
            var ret = new List<ReceiptDetailQueryDTO>();
            //1、判断出库单是否存在，不存在则抛错：订单【出库单号】不存在

            var shippingOrder = crud.GetByID<shipping_order>(ShippOrderId);
            if (shippingOrder == null) throw new BusinessException(C.R("订单:" + ExterOrderId + " 不存在"));
            string shSkuId = "";
            List<string> skuidss = new List<string>();
            //2、根据箱号通过WCS_LPN_DETAIL取组合码 和sku匹配
            var shippItms = new List<shipping_order_detail>();
            // CaseId is first treated as a case number: a hit in the LPN detail records gives the
            // SKU, and only shipping-order lines with that SKU are kept.
            var lpnDetail = invLpnDetailService.GetLpnDetailListByCaseId(new List<string>() { CaseId });
            if (!StringHelper.IsEmpty(lpnDetail))
            {
                shSkuId = lpnDetail.First().SKU_ID;
                shippItms = crud.GetByQuery<shipping_order_detail>(p => p.SHIPPING_ORDER_ID == ShippOrderId && p.SKU_ID == shSkuId);
            }
            //wcs_lpn_detail中没有获取到skuid,则按商品条码获取
            if (StringHelper.IsEmpty(shSkuId))
            {
       
                // When no LPN SKU was found, CaseId is treated as a product barcode of the order's
                // owner, which can map to several SKU ids.
                skuidss = CommonMethod.GetSkuIDBySkuBarcode(shippingOrder.OWNER_ID, CaseId, _unity);
                shippItms = crud.GetByQuery<shipping_order_detail>(p => p.SHIPPING_ORDER_ID == ShippOrderId && skuidss.Contains(p.SKU_ID));
            }

            // Closed and cancelled receipts are never chosen by either receipt lookup below.
            int[] invalidReceiptStatus = { CommonStatus.Closed, CommonStatus.Cancelled };
            var exterorder2 = shippingOrder.EXTERNAL_ORDER_ID2;
            var Receiptid = string.Empty;
            // Each pass either sets Receiptid or throws, so normally only the first line is
            // examined and the break on the next pass ends the loop.
            foreach (var item in shippItms)
            {
                if (!StringHelper.IsEmpty(Receiptid)) break;
                // A receipt matches when its external id equals the line's BUYER_PO and it is
                // still open; otherwise the production-order fallback below is tried.
                var objReceipt = crud.GetQueryableByQuery<receipt>(s => (s.EXTERNAL_RECEIPT_ID == item.BUYER_PO
                                    && !invalidReceiptStatus.Contains(s.RECEIPT_STATUS_SC) && !string.IsNullOrEmpty(s.EXTERNAL_RECEIPT_ID))).FirstOrDefault();
                Receiptid = objReceipt?.RECEIPT_ID;
                //b、若入库单号数据为空
                if (objReceipt == null)
                {
                    //若该出库单号的EXTERNAL_ORDER_ID2（生产工单号字段为空）
                    if (StringHelper.IsEmpty(exterorder2)) throw new BusinessException("订单:" + ExterOrderId + " 无法查找到关联的生产工单");
                    //若该出库单号的EXTERNAL_ORDER_ID2（生产工单号字段不为空）：
                    //通过该生产工单号找入库单
                    var exterorderreceipt = crud.GetQueryableByQuery<receipt>(s => (s.EXTERNAL_RECEIPT_ID == exterorder2
                                                            && !invalidReceiptStatus.Contains(s.RECEIPT_STATUS_SC))).FirstOrDefault();

                    Receiptid = exterorderreceipt?.RECEIPT_ID;
                    if (exterorderreceipt == null)
                        throw new BusinessException(C.R("订单:" + ExterOrderId + " 无法查找到关联的生产工单"));
                }
            }

            // The chosen receipt is reloaded by id, and both branches below check against its
            // EXTERNAL_RECEIPT_ID or RECEIPT_ID.
            var receiptInfo = crud.GetByQuery<receipt>(s => s.RECEIPT_ID == Receiptid).FirstOrDefault();

            if (receiptInfo == null) throw new BusinessException("订单:" + ExterOrderId + " 无法查找到关联的生产工单");

            // All detail lines of the receipt are loaded once and later serve as the source of
            // each returned line's LOT, matched by LINE_ID.
            var receiptDetailList = receiptService.GetReceiptDetailsByIds(new List<string>() { receiptInfo.RECEIPT_ID });
            bool isCaseNo = false;
            // Case-number path: the case must belong to this receipt, and only lines with the
            // LPN's SKU are returned; isCaseNo tells SetDetailLot to take lot values from CaseId.
            if (lpnDetail!=null && lpnDetail.Count>0)
            {
                var outExterOrderId = lpnDetail.First().RECEIPT_EXTERNAL_ID;
                var outskuId = lpnDetail.First().SKU_ID;
                isCaseNo = true;
                if (outExterOrderId != receiptInfo.EXTERNAL_RECEIPT_ID)
                    throw new BusinessException(string.Format(C.R("WebApi2ndService_000002"), CaseId, receiptInfo.EXTERNAL_RECEIPT_ID));
                ret = receiptDetailList.Where(s => s.SKU_ID == outskuId).ToList();
                if (!ret.Any())
                    throw new BusinessException(string.Format(C.R("WebApi2ndService_000003"), CaseId, outskuId));
                var thislpn = lpnDetail.FirstOrDefault();
                ret.ForEach(s =>
                {
                    var rec = receiptDetailList.Where(q => q.LINE_ID == s.LINE_ID).FirstOrDefault();
                    if (rec != null && rec.LOT != null)
                    {
                        s.LOT = rec.LOT;
                    }


                });

                // All LPN details sharing the case's TO_LPN_ID are loaded, and the call fails with
                // code PCK00001 unless at least one of them has no SHIPPING_ORDER_ID yet.
                var tolpndetails = invLpnDetailService.GetLpnDetailListByToLpnId(new List<string>() { thislpn.TO_LPN_ID });
                if (StringHelper.IsEmpty(tolpndetails.Where(s => string.IsNullOrEmpty(s.SHIPPING_ORDER_ID) || s.SHIPPING_ORDER_ID == "").ToList()))
                    throw new BusinessException(C.R("WebApi2ndService_000008!"),"PCK00001");
            }
            else
            {
                // Barcode path: the search starts with SKU_ID equal to CaseId on this receipt, and
                // the query passes through GetSkuIdBySkuBarcode before SearchReceiptDetail runs; a
                // page size of 9999 keeps the result in one page.
                SearchParameters query = new SearchParameters();
                query.PageInfo.PageSize = 9999;
                query.QueryModel.Items.Add(new ConditionItem("SKU_ID", QueryMethod.Equal, CaseId));
                query.QueryModel.Items.Add(new ConditionItem("RECEIPT_ID", QueryMethod.Equal, receiptInfo.RECEIPT_ID));
                GetSkuIdBySkuBarcode(query);

                ret = receiptService.SearchReceiptDetail(query);
                if (!ret.Any())
                    throw new BusinessException(string.Format(C.R("WebApi2ndService_000004"), CaseId));
                ret.ForEach(s =>
                {
                    decimal lineid = s.LINE_ID;
                    var rec = receiptDetailList.Where(q => q.LINE_ID == lineid).FirstOrDefault();
                    if (rec != null && rec.LOT != null)
                    {
                        s.LOT = rec.LOT;
                    }


                });
                // The receipt id is read from the first result, which the empty check above
                // guarantees exists.
                var receiptid = ret.FirstOrDefault().RECEIPT_ID;

                // The barcode lookup for this receipt and CaseId returns rows whose SKU ids filter
                // the result, so a line survives only if its SKU is linked to the scanned barcode.
                List<ReceiptDetailEditDTO> prodbarcodes = ((ITelvovikService)_unity.Resolve<TelvovikService>()).QueryProductBarcode(true, new List<string>() { receiptid }, CaseId) as List<ReceiptDetailEditDTO>;
                List<string> skuids = prodbarcodes.Select(s => s.SKU_ID).ToList();
                ret = ret.Where(d => skuids.Contains(d.SKU_ID)).ToList();

            }
            // Both helpers change the returned DTOs in place; isOrderDetail is passed as true, so
            // SetDetailLot replaces lot values instead of filling gaps.
            SetDataPackName(ret);
            SetDetailLot(ret, CaseId, isCaseNo, lpnDetail, true);

            return ret;
        }

        /// <summary>
        /// 设置批次属性（批次1、批次2、批次3、外部批号及生产日期）
        /// </summary>
        /// <param name="isCaseNo">是不是通过箱号获取出来的</param>
        /// <param name="isOrderDetail">是不是出库头明细 如果是的话，如果与箱号表里的相关信息都为空则不传，该情况下是PDA扫描获取出库信息相关</param>
        private void SetDetailLot(List<ReceiptDetailQueryDTO> RDetailList, string CaseId, bool isCaseNo, List<LpnDetailListQueryDTO> lpnDetails = null, bool isOrderDetail = false)
        {
            // Lines without a LOT are skipped, and an empty list returns at once.
            if (StringHelper.IsEmpty(RDetailList))
                return;
            foreach (var z_oditem in RDetailList)
            {
                if (z_oditem.LOT != null)
                {
                    SCM.WMS7.DTO.Query.ReceiptDetailLotQueryDTO itm = z_oditem.LOT;
                    // Gap-filling mode sets only empty attributes. With isCaseNo and a CaseId
                    // longer than 11 characters, LOT_ATTR02 is characters 8–9 and LOT_ATTR03 is
                    // character 10; for CaseId "AAAAAAAA01B2" that gives "01" and "B".
                    if (!isOrderDetail)
                    {
                        if (string.IsNullOrEmpty(z_oditem.LOT.LOT_ATTR02) && isCaseNo) if (CaseId.Length > 11) itm.LOT_ATTR02 = CaseId.Substring(8, 2);
                        if (string.IsNullOrEmpty(z_oditem.LOT.LOT_ATTR03) && isCaseNo) if (CaseId.Length > 11) itm.LOT_ATTR03 = CaseId.Substring(10, 1);
                        if ((string.IsNullOrEmpty(z_oditem.LOT.LOT_ATTR01) && !string.IsNullOrEmpty(z_oditem.LOT.EXTERNAL_LOT)) && isCaseNo)
                        {
                            if (z_oditem.LOT.EXTERNAL_LOT.Length >= 6)
                            {
                                // LOT_ATTR01 is "20", then the first six characters of
                                // EXTERNAL_LOT, then LOT_ATTR02 and LOT_ATTR03: EXTERNAL_LOT
                                // "240315XY" with "01" and "B" gives "2024031501B".
                                itm.LOT_ATTR01 = "20" + z_oditem.LOT.EXTERNAL_LOT.Substring(0, 6) + itm.LOT_ATTR02 + itm.LOT_ATTR03;
                            }
                        }
                        else if (string.IsNullOrEmpty(z_oditem.LOT.LOT_ATTR01) && !string.IsNullOrEmpty(z_oditem.LOT.EXTERNAL_LOT) && !string.IsNullOrEmpty(z_oditem.LOT.LOT_ATTR02) && !string.IsNullOrEmpty(z_oditem.LOT.LOT_ATTR03))
                        {
                            // This branch is reached only when isCaseNo is false, so LOT_ATTR01 is
                            // composed this way only if both other attributes were already
                            // present.
                            if (z_oditem.LOT.EXTERNAL_LOT.Length >= 6)
                            {
                                itm.LOT_ATTR01 = "20" + z_oditem.LOT.EXTERNAL_LOT.Substring(0, 6) + itm.LOT_ATTR02 + itm.LOT_ATTR03;
                            }
                        }
                        if (!string.IsNullOrEmpty(z_oditem.LOT.EXTERNAL_LOT))
                        {
                            // "20" plus the first six characters of EXTERNAL_LOT is read as
                            // yyyyMMdd. A bad date, or an EXTERNAL_LOT shorter than six
                            // characters, is only logged here and leaves PRODUCE_DATE unchanged.
                            try
                            {
                                var produceTime = $"20{z_oditem.LOT.EXTERNAL_LOT.Substring(0, 6)}";
                                z_oditem.LOT.PRODUCE_DATE = DateTime.ParseExact(produceTime, "yyyyMMdd", CultureInfo.InvariantCulture);
                            }
                            catch (Exception ex)
                            {
                                LogEx.LogDebug(ex.Message);
                            }
                        }
                    }
                    else
                    {

                        // In replace mode the two conditions are complementary, so a line either
                        // has every lot field cleared or gets them all from the LPN and CaseId.
                        if (!lpnDetails.Any() || !isCaseNo)
                        {
                            z_oditem.LOT.EXTERNAL_LOT = string.Empty;
                            z_oditem.LOT.LOT_ATTR01 = string.Empty;
                            z_oditem.LOT.LOT_ATTR02 = string.Empty;
                            z_oditem.LOT.LOT_ATTR03 = string.Empty;
                            z_oditem.LOT.PRODUCE_DATE = null;
                        }
                        if (lpnDetails.Any() && isCaseNo)
                        {
                            // EXTERNAL_LOT comes from the first LPN record's SAP_LOT_NO, not from
                            // the receipt line.
                            z_oditem.LOT.EXTERNAL_LOT = lpnDetails.First().SAP_LOT_NO;
                            if (CaseId.Length > 11)
                            {
                                z_oditem.LOT.LOT_ATTR02 =CaseId.Substring(8, 2);
                                z_oditem.LOT.LOT_ATTR03 =CaseId.Substring(10, 1);
                            }

                            // This only runs when CaseId has at least 11 characters.
                            if (CaseId.Length >= 11)
                                z_oditem.LOT.LOT_ATTR01 = CaseId.Substring(0, 11);

                            //外部批号解析生产日期
                            try
                            {
                                // Unlike gap-filling mode, a date that cannot be parsed here,
                                // including from a missing or short EXTERNAL_LOT, stops the whole
                                // request with a BusinessException.
                                var produceTime = $"20{z_oditem.LOT.EXTERNAL_LOT.Substring(0, 6)}";
                                z_oditem.LOT.PRODUCE_DATE = DateTime.ParseExact(produceTime, "yyyyMMdd", CultureInfo.InvariantCulture);
                            }
                            catch (Exception ex)
                            {
                                throw new BusinessException("根据【20+外部批号前六位】解析出来的生产日期有误，错误信息：" + ex.Message);
                            }
                        }

                    }
                }
            }
        }
        /// <summary>
        /// Fills PACK_NAME for each line from a single GetPacks query over the distinct PACK_IDs in
        /// the list, rather than one query per line.
        /// </summary>
        private void SetDataPackName(List<ReceiptDetailQueryDTO> RDetailList)
        {
            if (!StringHelper.IsEmpty(RDetailList))
            {
                var skuids = RDetailList.Select(s => s.PACK_ID).Distinct().ToArray();
                SearchParameters query1 = new SearchParameters();
                query1.PageInfo.PageSize = 99999;
                query1.QueryModel.Items.Add(new ConditionItem("PACK_ID", QueryMethod.Contains, skuids));
                var pagkList = GetPacks(query1);


                foreach (var oditem in RDetailList)
                {
                    if (!string.IsNullOrEmpty(oditem.PACK_ID))
                    {
                        // The first pack with the same PACK_ID wins; lines with an empty PACK_ID
                        // or no matching pack keep their existing PACK_NAME.
                        var pckname = pagkList.Where(s => (s.PACK_ID == oditem.PACK_ID)).FirstOrDefault();
                        if (pckname != null)
                            oditem.PACK_NAME = pckname.PACK_NAME;

                    }
                }

            }
        }
    }
}
