/*
 * Looks up a shipping order for review and builds its edit DTO, either directly by a scanned value
 * or through a wave. It fills the BarCodeSingle cache with the order, its detail lines and each
 * SKU's alternate barcodes. Per-item packing runs SavePackDetail under a "PackingReview" lock
 * keyed by order id. A wave-level method creates empty packing headers for wave orders that have
 * none, reading each order from BarCodeSingle first. GetOrderByWaveId returns wave orders in
 * LINE_ID order, so wave lookup picks the earliest order that still has quantity to review.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

using SCM.WMS7.Service.Common;


using Quantum.FrameWorkCore.EFEx.DynamicSearch;

using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;


using Quantum.FrameWorkCore.EFEx.Conditions;
using Quantum.FrameWorkCore.Utility.Common;
using Quantum.FrameWorkCore.ExceptionEx;


using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Review;
using SCM.WMS7.DTO.Enum;
using AutoMapper;
using FunctionStatusProxyService;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using SCM.WMS7.Service.Allocate;
namespace SCM.WMS7.Service
{
    public partial class ReviewService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.IReviewService
    {


        /// <summary>
        /// When nothing matches, or every matched order is fully reviewed, the method returns a
        /// fresh DTO with no order fields mapped and no cache entries added.
        /// </summary>
        public SCM.WMS7.DTO.Edit.ShippingOrderEditDTO GetShippingOrderMulti(string id, bool isRefresh = true, bool isWave = false)
        {

            SCM.WMS7.DTO.Edit.ShippingOrderEditDTO ShippingOrderEditDTO = new SCM.WMS7.DTO.Edit.ShippingOrderEditDTO();
            shipping_order ShippingOrder = null;

            List<shipping_order> list = null;
            wave waveInfo = null;
            // Outside wave mode, id is compared with four fields, so one scanned value may be an
            // order id, either external id or a waybill number; several orders can match.
            if (!isWave)
                list = _unity.CR(_shippingOrderCrud).GetByQuery(q => q.SHIPPING_ORDER_ID == id || q.EXTERNAL_ORDER_ID == id || q.EXTERNAL_ORDER_ID2 == id || q.WAYBILL_NO == id, true, false);
            else
            {
                // A missing wave raises a business error. An existing wave with no detail rows
                // gives an empty list and so an empty DTO.
                waveInfo = _repo.Get<wave>(q => q.WAVE_ID == id, false);
                if (waveInfo == null)
                {
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Outbound_001192"));
                }
                list = GetOrderByWaveId(id);
            }
            // Takes the first order whose ordered quantity exceeds its reviewed quantity. With
            // orders at 10/10 and 5/2 (ordered/reviewed), the second is chosen because 3 remain. A
            // null quantity makes the difference null, so that order is skipped.
            if (list != null && list.Count > 0)
                ShippingOrder = list.Where(w => (w.TOTAL_ORDER_QTY - w.TOTAL_REVIEWED_QTY) > 0).FirstOrDefault();

            if (ShippingOrder != null)
            {
                // The order, trade partner and UDF rows are mapped into the same DTO in this
                // order, so a later mapping can overwrite a field set by an earlier one.
                WmsAutoMapper.Mapper.Map(ShippingOrder, ShippingOrderEditDTO);

                var shippingTradePartner = _unity.CR(_shippingTradePartnerCrud).GetByID(ShippingOrder.SHIPPING_ORDER_ID);
                if (shippingTradePartner != null)
                {
                    WmsAutoMapper.Mapper.Map(shippingTradePartner, ShippingOrderEditDTO);
                }

                var shippingUDF = _repo.Get<shipping_udf>(p => p.SHIPPING_ORDER_ID == ShippingOrder.SHIPPING_ORDER_ID, false);
                if (shippingUDF != null)
                {
                    WmsAutoMapper.Mapper.Map(shippingUDF, ShippingOrderEditDTO);
                }

                //刷新缓存
                if (isRefresh)
                {
                    // The order and detail cache entries are written only when isRefresh is set.
                    // The barcode entries added further down are written in either case.
                    SCM.WMS7.Service.Review.BarCodeSingle.GetInstance().AddOrderDic(ShippingOrder.SHIPPING_ORDER_ID, ShippingOrderEditDTO);
                }


                List<shipping_order_detail> Detail_List = _unity.CR(_shippingOrderDetailCrud).GetByQuery(q => q.SHIPPING_ORDER_ID == ShippingOrder.SHIPPING_ORDER_ID).ToList();
                if (Detail_List != null && Detail_List.Count > 0)
                {
                    if (isRefresh)
                    {
                        SCM.WMS7.Service.Review.BarCodeSingle.GetInstance().AddOrderDetailDic(ShippingOrder.SHIPPING_ORDER_ID, Detail_List);
                    }
                    // 缓存扫描条码，sku的标记用
                    foreach (shipping_order_detail detail in Detail_List)
                    {
                        // The barcode row is looked up by the OWNER_ID just mapped into the DTO,
                        // together with each detail line's SKU.
                        sku_barcode skuBarcodeEntity = _unity.CR(_skuBarcodeCrud).GetByID(ShippingOrderEditDTO.OWNER_ID, detail.SKU_ID);
                        if (skuBarcodeEntity != null)
                        {
                            List<string> barCodelist = new List<string>();
                            // Gathers B_UDF1 to B_UDF5 as extra barcodes, skipping empty and
                            // repeated values. For example, "A", "", "A", "B", null gives
                            // ["A","B"], cached under "owner|sku". A SKU with no such values adds
                            // nothing.
                            if (!string.IsNullOrEmpty(skuBarcodeEntity.B_UDF1) && !barCodelist.Contains(skuBarcodeEntity.B_UDF1))
                                barCodelist.Add(skuBarcodeEntity.B_UDF1);
                            if (!string.IsNullOrEmpty(skuBarcodeEntity.B_UDF2) && !barCodelist.Contains(skuBarcodeEntity.B_UDF2))
                                barCodelist.Add(skuBarcodeEntity.B_UDF2);
                            if (!string.IsNullOrEmpty(skuBarcodeEntity.B_UDF3) && !barCodelist.Contains(skuBarcodeEntity.B_UDF3))
                                barCodelist.Add(skuBarcodeEntity.B_UDF3);
                            if (!string.IsNullOrEmpty(skuBarcodeEntity.B_UDF4) && !barCodelist.Contains(skuBarcodeEntity.B_UDF4))
                                barCodelist.Add(skuBarcodeEntity.B_UDF4);
                            if (!string.IsNullOrEmpty(skuBarcodeEntity.B_UDF5) && !barCodelist.Contains(skuBarcodeEntity.B_UDF5))
                                barCodelist.Add(skuBarcodeEntity.B_UDF5);
                            if (barCodelist.Count > 0)
                                SCM.WMS7.Service.Review.BarCodeSingle.GetInstance().AddBarCodeDic(skuBarcodeEntity.OWNER_ID + "|" + skuBarcodeEntity.SKU_ID, barCodelist);
                        }

                    }
                }

                // Status text goes into SO_UDF1. The dictionary indexer throws
                // KeyNotFoundException if the order's status code is not a key of the OrderStatus
                // code list.
                Dictionary<string, string> SystemCodeList = CommonMethod.GetSysCodeDictonary("OrderStatus", _unity);

                ShippingOrderEditDTO.SO_UDF1 = SystemCodeList[ShippingOrderEditDTO.ORDER_STATUS_SC.ToString()].ToString();
                // IS_CANCEL is replaced by localized text. "Y" maps to one resource, and any other
                // value, including null, maps to the other.
                ShippingOrderEditDTO.IS_CANCEL = ShippingOrderEditDTO.IS_CANCEL == "Y" ? Quantum.FrameWorkCore.WebUI.C.R("BaseInfoService_000290") : Quantum.FrameWorkCore.WebUI.C.R("BaseInfoService_000291");

                // Wave mode only. The wave status is looked up in the OrderStatus code list. The
                // totals cover every wave order, including fully reviewed ones: orders at 10/10
                // and 5/2 give SO_UDF19 "15" and SO_UDF20 "12".
                if (waveInfo != null)
                {
                    var waveTypeList = CommonMethod.GetSysCodeDictonary("WaveType", _unity);
                    ShippingOrderEditDTO.SO_UDF17 = waveTypeList[waveInfo.WAVE_TYPE];
                    ShippingOrderEditDTO.SO_UDF18 = SystemCodeList[waveInfo.WAVE_STATUS_SC.ToString()];

                    ShippingOrderEditDTO.SO_UDF19 = Convert.ToInt32(list.Sum(s => s.TOTAL_ORDER_QTY.Value)).ToString();
                    ShippingOrderEditDTO.SO_UDF20 = Convert.ToInt32(list.Sum(s => s.TOTAL_REVIEWED_QTY.Value)).ToString();

                }

            }

            return ShippingOrderEditDTO;
        }


        /// <summary>
        /// 逐件复核箱码
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="cartonno"></param>
        /// <param name="isWave"></param>
        /// <param name="CartonType"></param>
        /// <param name="adviseCartonType"></param>
        /// <returns></returns>
        public SCM.WMS7.DTO.Edit.ShippingPackingDetailEditDTO ExecSavePackDetail(string shippingOrderId, string cartonno = "", bool isWave = false, string CartonType = "", string adviseCartonType = "")
        {
            SCM.WMS7.DTO.Edit.ShippingPackingDetailEditDTO ShippingPackingDetailEditDTO = new SCM.WMS7.DTO.Edit.ShippingPackingDetailEditDTO();
            // The warehouse id is set before Init and Lock, so the lock is scoped to the current
            // warehouse and the given order id.
            QuantumLockManagerProxy LockManager = QuantumLockManagerProxy.GetQuantumLockManager("PackingReview");
            try
            {
                LockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                LockManager.Init(shippingOrderId, null, LockCondition.NoWait, null, null);

                LockManager.Lock();
                // The packing detail entity from SavePackDetail is mapped into the returned DTO
                // while the lock is still held.
                ShippingPackingDetailEditDTO = WmsAutoMapper.Mapper.Map<shipping_packing_detail, SCM.WMS7.DTO.Edit.ShippingPackingDetailEditDTO>(SavePackDetail(shippingOrderId, cartonno, isWave, CartonType, adviseCartonType));

            }
            finally
            {
                if (LockManager != null)
                {
                    // Runs in finally, so the lock object is disposed whether SavePackDetail
                    // succeeds or throws.
                    LockManager.Dispose();
                }
            }
            return ShippingPackingDetailEditDTO;
        }


        public void ExecSavePackOrderDataByWave(string waveid)
        {
            // Each header created here records a carton count of 1 and a packed quantity of 0.
            int cartorno = 1;
            List<wave_detail> waveDetail = _repo.GetByQuery<wave_detail>(w => w.WAVE_ID == waveid, true);
            List<string> orderIds = waveDetail.Select(s => s.SHIPPING_ORDER_ID).ToList();

            // Existing packing rows only decide which wave orders are skipped; they are never
            // changed.
            List<shipping_packing> packingList = _repo.GetByQuery<shipping_packing>(q => orderIds.Contains(q.SHIPPING_ORDER_ID)).ToList();

            List<shipping_packing> InsertPackList = new List<shipping_packing>();
            foreach (string orderId in orderIds)
            {
                if (!packingList.Any(a => a.SHIPPING_ORDER_ID == orderId))
                {
                    shipping_packing packing = new shipping_packing();
                    packing.SHIPPING_PACKING_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PACKING");
                    packing.PACKING_STATUS_SC = OrderStatus.New;
                    packing.PACKING_TYPE_SC = "";
                    // Prefers the cached DTO. Otherwise the order and its trade partner are read
                    // from the database and mapped, as in GetShippingOrderMulti but without the
                    // UDF row.
                    var orderMode = SCM.WMS7.Service.Review.BarCodeSingle.GetInstance().GetOrder(orderId);
                    if (orderMode == null)
                    {
                        orderMode = new ShippingOrderEditDTO();
                        shipping_order order = _repo.GetByID<shipping_order>(orderId);
                        WmsAutoMapper.Mapper.Map(order, orderMode);
                        var shippingTradePartner = _repo.GetByID<shipping_trade_partner>(order.SHIPPING_ORDER_ID);
                        if (shippingTradePartner != null)
                        {
                            WmsAutoMapper.Mapper.Map(shippingTradePartner, orderMode);
                        }

                    }
                    packing.SHIPPING_ORDER_ID = orderMode.SHIPPING_ORDER_ID;
                    packing.EXTERNAL_ORDER_ID = orderMode.EXTERNAL_ORDER_ID;
                    packing.WAYBILL_NO = orderMode.WAYBILL_NO;
                    packing.OWNER_ID = orderMode.OWNER_ID;
                    // The owner name and packing type are stored as empty strings, not copied from
                    // the order.
                    packing.OWNER_NAME = "";
                    packing.CUSTOMER_ID = orderMode.CUSTOMER_ID;
                    packing.CUSTOMER_NAME = orderMode.CUSTOMER_NAME;
                    packing.CARRIER_ID = orderMode.CARRIER_ID;
                    packing.CARRIER_NAME = orderMode.CARRIER_NAME;
                    packing.TOTAL_PACKING_QTY = 0;
                    packing.TOTAL_CARTON_COUNT = cartorno;
                    AutoFillModelData<shipping_packing>(packing);
                    InsertPackList.Add(packing);
                }
            }
            // All new headers go in one batch insert with a single commit; nothing is written when
            // every order already has a packing row.
            if (InsertPackList.Any())
            {
                _repo.BatchInsert(InsertPackList.ToArray());
                _unitOfWork.Commit();
            }

        }


        /// <summary>
        /// Returns one entry per wave_detail row in LINE_ID order. Orders are fetched in a single
        /// query and matched in memory, and an entry is null when no shipping_order row has that
        /// id.
        /// </summary>
        private List<shipping_order> GetOrderByWaveId(string waveId)
        {
            List<wave_detail> waveDetail = _repo.GetByQuery<wave_detail>(q => q.WAVE_ID == waveId, true).OrderBy(o => o.LINE_ID).ToList();

            List<string> orderIds = waveDetail.Select(s => s.SHIPPING_ORDER_ID).ToList();
            List<shipping_order> orderDatas = _repo.GetByQuery<shipping_order>(q => orderIds.Contains(q.SHIPPING_ORDER_ID)).ToList();
            return waveDetail.Select(s => orderDatas.FirstOrDefault(f => f.SHIPPING_ORDER_ID == s.SHIPPING_ORDER_ID)).ToList();
        }
    }
}
