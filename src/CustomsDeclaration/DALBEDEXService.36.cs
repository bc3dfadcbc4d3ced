/*
 * Helpers for a partial receiving service that works out which receipt detail a pallet (LPN)
 * belongs to, checks its putaway location and slot, and decides whether the pallet can go straight
 * to an open shipping order. GetReceiptDetail reads the pallet's stock record into the shared
 * `_inv` field, and CheckReceiveLoc later compares that record with the receipt history location,
 * so GetReceiptDetail must run first. CheckLocColumnLayer validates a location's column and level
 * values, which CalcColumnLayer then uses to work out a "column-layer" slot. FillOrderTips and
 * IsFillOrder follow the receipt's R_UDF10 value to a shipping order and compare lot attributes
 * and quantities.
 */
using System;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.DALBEDEX;
using Quantum.FrameWorkCore.Interface;
using Quantum.FrameWorkCore.BaseClass.Output;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.EFEx;
using System.Linq;
using System.Collections.Generic;
using Quantum.FrameWorkCore.Utils;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Update;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Services.Common;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        #region 私有方法

        /// <summary>
        /// 校验LPN上库存货位和收货上架货位是否一致
        /// </summary>
        private void CheckReceiveLoc(receipt_detail receiptDetail, receipt_detail_history receiptHistoryDetail)
        {
            // A detail still in New status has no putaway yet, so only later statuses are compared
            // with the history location.
            if (receiptDetail.RECEIPT_STATUS_SC != ReceiptStatus.New)
            {
                // `_inv` is the record GetReceiptDetail loaded; when it is null, IsLpnLocSame
                // returns true and the check passes.
                if (!IsLpnLocSame(_inv, receiptHistoryDetail.LOC))
                {
                    throw new BusinessException(("LPN库存货位[" + _inv?.LOC + "]和收货货位[" + receiptHistoryDetail.LOC + "]不一致，请检查!").R());
                }
            }
        }
        private bool IsLpnLocSame(vinventory inv, string loc)
        {
            // No stock record, or stock sitting at STAGE (in any letter case), counts as a match
            // whatever the history location is.
            if (inv == null || (inv.LOC).ToUpper() == "STAGE")
            {
                return true;
            }
            // Otherwise the comparison is exact and case-sensitive.
            return inv?.LOC == loc;
        }
        private void FillReceipDetailLotAttr5(receipt_detail_lot lot)
        {
            // The newest history row for the lot's receipt and line supplies the value.
            var receiptHistoryLot = _repo.GetQueryableByQuery<receipt_detail_history>(p => p.RECEIPT_ID == lot.RECEIPT_ID && p.RECEIPT_LINE_ID == lot.LINE_ID).OrderByDescending(d => d.CREATED_DATE).FirstOrDefault();
            // With no history row, LOT_ATTR05 is left as it was.
            if (receiptHistoryLot == null) return;
            lot.LOT_ATTR05 = receiptHistoryLot.LOT_ATTR05;
        }

        private void FillOrderTips(ReceiptDetailEditYN resDto, v_receipt_list receiptOrder)
        {
            // The defaults say "not filled" and tell the user to use the suggested putaway
            // location; they are replaced only when every check below passes.
            resDto.IS_FILL_ORDER = false;
          resDto.FILL_ORDER_TIPS= ("该托盘[" + resDto.LPN_ID + "]单号[" + resDto.RECEIPT_ID + "]货品[" + resDto.SKU_ID + "]不满足订单的实际需求,请按照系统给出的上架货位进行上架操作").R();
           
            // R_UDF10 holds the id of the linked shipping order, and only receipts of this type
            // are matched against it.
            if (!string.IsNullOrEmpty(receiptOrder.R_UDF10) && receiptOrder.RECEIPT_TYPE_SC == "生产入库")
            {
                  
                var shippingOrder = _repo.Get<v_shipping_list>(p => p.SHIPPING_ORDER_ID == receiptOrder.R_UDF10);
                  // Closed or cancelled orders and details are skipped.
                  List<int> notCheck = new List<int> { CommonStatus.Closed, CommonStatus.Cancelled };
                if (!notCheck.Contains(shippingOrder.ORDER_STATUS_SC))
                  { 

                    var shippingOrderDetail = _repo.Get<v_shipping_detail_list>(p => p.SHIPPING_ORDER_ID == receiptOrder.R_UDF10);
                    // A lot attribute 4 marked as auto-hold stops the pallet from filling an
                    // order.
                    if (!notCheck.Contains(shippingOrderDetail.ORDER_STATUS_SC) && !IsAutoHold(resDto.LOT_ATTR04))
                    {
                        // The key covers every property name of LotAttributeEditDTO, so all lot
                        // attributes must be equal on the shipping detail and the receipt for the
                        // tip to change.
                        var lotPros = typeof(LotAttributeEditDTO).GetPropertyInfosFromCache().Select(p => p.Name).ToList();
                        var shippingLotValue = CommonMethod.GenerateUniqueKey<v_shipping_detail_list>(shippingOrderDetail, lotPros.ToArray());
                        var receiptLotValue = CommonMethod.GenerateUniqueKey<ReceiptDetailEditYN>(resDto, lotPros.ToArray());
                        if (shippingLotValue == receiptLotValue)
                        {
                            resDto.IS_FILL_ORDER = true;
                            resDto.FILL_ORDER_TIPS = ("该托盘[" + resDto.LPN_ID + "]已用于客户[" + shippingOrder.CUSTOMER_NAME + "]车号[" + shippingOrder.TRAILER_NUMBER + "]的发货，请按照实际情况进行托盘收货上架!").R();
                        }
                    }

                }

            }
        }

        private bool IsAutoHold(string lotAttr4)
        {
            // A null value is never auto-hold. Any value containing "MDY" is.
            return lotAttr4 != null && lotAttr4.Contains("MDY");
        }

        #endregion

        #region 公共接口
        public void UpdateLpn(string lpnId, string udf1)
        {
            var lpnModel = _repo.Get<lpn>(p => p.LPN_ID == lpnId);
            // Throws before anything is changed when the pallet is not found.
            CheckLpnExists(lpnModel);
            lpnModel.LPN_UDF1 = udf1;

            AutoFillModelData(lpnModel);
            _repo.Update(lpnModel);
        }

        private void CheckLpnExists(lpn lpnModel)
        {
            if (lpnModel == null)
            {
                throw new BusinessException("托盘不存在或已删除,请检查!".R());
            }
        }

        /// <summary>
        /// 根据托盘数量计算上架位的列和层
        /// </summary>
        /// <returns></returns>
        private string CalcColumnLayer(location loc)
        {
            // Counts the distinct pallets that have positive stock at the location, which is how
            // many slots are already used.
            var lpnNum = _repo.GetQueryableByQuery<vinventory>(p => p.LOC == loc.LOC && p.INV_QTY > 0).Select(p => p.LPN_ID).Distinct().Count();
            // Slots fill one column's levels first. Example: 7 pallets and LOC_LEVEL 3 give column
            // 7/3=2 and layer 7%3=1, which become 3 and 2 after the increments below.
            // CheckLocColumnLayer rejects a zero level, which would otherwise make a zero divisor
            // here.
            var colnumn = (int)Math.Floor(lpnNum / loc.LOC_LEVEL.GetValueOrDefault()); ;
            var layer = (int)(lpnNum % loc.LOC_LEVEL.GetValueOrDefault());
            colnumn++;
            layer++;
            // Going past the last column means the location is full.
            if (colnumn > Convert.ToInt32(loc.COLUMN))
            { throw new BusinessException($"计算列[{colnumn}]超过货位[{loc.LOC}]的最大列[{loc.COLUMN}],请检查!".R()); }
            if (layer > loc.LOC_LEVEL)
            { throw new BusinessException($"计算层[{layer}]超过货位[{loc.LOC}]的最大层[{loc.LOC_LEVEL}],请检查!".R()); }
            // The result looks like "3-2" for column 3, layer 2.
            return string.Format("{0}-{1}", colnumn, layer);
        }
        private void CheckLocColumnLayer(location loc)
        {
            if (loc == null)
            {
                throw new BusinessException("货位不存在或已删除".R());
            }
            var testInt = 0;
            // COLUMN is stored as a string and must parse to an integer greater than 0.
            if (string.IsNullOrEmpty(loc.COLUMN) || !int.TryParse(loc.COLUMN, out testInt) || Convert.ToInt32(loc.COLUMN) <= 0)
            {
                throw new BusinessException(("货位[" + loc.LOC + "]列应为大于0的整数,请检查!").R());
            }
            // The level must be present and positive, as CalcColumnLayer divides by it.
            if (loc.LOC_LEVEL == null || loc.LOC_LEVEL <= 0)
            {
                throw new BusinessException(("货位[" + loc.LOC + "]层应为大于0的整数,请检查!").R());
            }
        }
        private void CheckReceiptDetailExists(receipt_detail receiptDetail)
        {
            if (receiptDetail == null)
            {
                throw new BusinessException("当前托盘信息自动采集失败，请联系人工进行采集".R());
            }
        }

        private void CheckReceiptDetailExists(List<receipt_detail> receiptDetailList)
        {
            if (receiptDetailList == null || !receiptDetailList.Any())
            {
                throw new BusinessException("未查到符合条件的入库明细".R());
            }
        }

        private void CheckReceiptDetailExists(v_receipt_detail_list receiptDetail)
        {
            if (receiptDetail == null)
            {
                throw new BusinessException("未查到符合条件的入库明细".R());
            }
        }
        private void CheckReceiptExists(v_receipt_list receiptOrder, string receiptId)
        {
            if (receiptOrder == null)
            {
                throw new BusinessException(("单号[" + receiptId + "]未查到符合条件的入库单").R());
            }
        }
        private void CheckShippingOrderExists(v_shipping_list order, string orderId)
        {
            if (order == null)
            {
                throw new BusinessException(("单号[" + orderId + "]未查到符合条件的出库单").R());
            }
        }
        private void CheckShippingOrderDetailExists(v_shipping_detail_list orderDetail, string orderId)
        {
            if (orderDetail == null)
            {
                throw new BusinessException(("单号[" + orderId + "]未查到符合条件的出库单明细").R());
            }
        }
        public receipt_detail GetReceiptDetail(string lpnId)
        {
            // This is 24 hours before now, not the start of today, so only details created within
            // the last day count.
            var today = DateTime.Now.AddDays(-1);
            var receiptDetailList = _repo
                         .GetQueryableByQuery<receipt_detail>(p => p.LPN_ID == lpnId && p.CREATED_DATE >= today)
                         .OrderByDescending(o => o.CREATED_DATE)
                         .Take(2)
                         .ToList();
            if (receiptDetailList == null || !receiptDetailList.Any())
            {
                return null;
            }
            // Sets the shared `_inv` that CheckReceiveLoc reads. It is set only when at least one
            // detail was found.
            _inv = _repo.Get<vinventory>(p => p.LPN_ID == lpnId && p.INV_QTY > 0);
            // A single detail is returned whatever its status.
            if (receiptDetailList.Count == 1)
            {
                return receiptDetailList.First();
            }
            var receiveDetail = receiptDetailList.FirstOrDefault(p => p.RECEIPT_STATUS_SC == ReceiptStatus.Received);
            var receiptNewDetail = receiptDetailList.FirstOrDefault(p => p.RECEIPT_STATUS_SC == ReceiptStatus.New);
            // If none of the stock is allocated and a Received detail exists, that detail stays
            // current as long as the stock is still at its history location.
            if (_inv != null && _inv.AVAILABLE_QTY == _inv.INV_QTY && receiveDetail != null)
            {
                var receiptHistoryDetail = _repo.Get<receipt_detail_history>(p => p.RECEIPT_ID == receiveDetail.RECEIPT_ID && p.RECEIPT_LINE_ID == receiveDetail.LINE_ID);
                if (IsLpnLocSame(_inv, receiptHistoryDetail?.LOC))
                {
                    return receiveDetail;
                }
                else
                {
                    // The location moved and there is no New detail to fall back on, so the pallet
                    // counts as already put away.
                    if (receiptNewDetail == null)
                    {
                        throw new BusinessException("托盘码已经收货上架".R());
                    }
                }
            }
            // Returns the New detail, or null when neither status matched.
            return receiptDetailList.FirstOrDefault(p => p.RECEIPT_STATUS_SC == ReceiptStatus.New);
        }

        private bool IsFillOrder(v_receipt_list receiptOrder, v_receipt_detail_list vReceiptDetail, v_shipping_list shippingOrder, v_shipping_detail_list vShippingDetail)
        {
            var isFillOrder = false;
            // The receipt must be linked through R_UDF10, be of the product type, not be on
            // auto-hold, and have a shipping order.
            if (!string.IsNullOrEmpty(receiptOrder.R_UDF10) && receiptOrder.RECEIPT_TYPE_SC == "ProductReceipt" && !IsAutoHold(vReceiptDetail.LOT_ATTR04) && shippingOrder != null)
            {
                List<int> notCheck = new List<int> { CommonStatus.Closed, CommonStatus.Cancelled };
                if (!notCheck.Contains(shippingOrder.ORDER_STATUS_SC) && vShippingDetail != null && !notCheck.Contains(vShippingDetail.ORDER_STATUS_SC))
                {
                    // Unlike FillOrderTips, only LOT_ATTR01 has to match here.
                    var lotPros = new List<string> { "LOT_ATTR01" };
                    var receiptLotValue = CommonMethod.GenerateUniqueKey<v_receipt_detail_list>(vReceiptDetail, lotPros.ToArray());
                    var shippingLotValue = CommonMethod.GenerateUniqueKey<v_shipping_detail_list>(vShippingDetail, lotPros.ToArray());
                    if (receiptLotValue == shippingLotValue)
                    {
                        // The order quantity still open. Example: 100 ordered, 20 allocated, 10
                        // picked and 30 shipped leave 40.
                        var remainQty = shippingOrder.TOTAL_ORDER_QTY - shippingOrder.TOTAL_ALLOCATED_QTY - shippingOrder.TOTAL_PICKED_QTY - shippingOrder.TOTAL_SHIPPED_QTY;
                        var receiveQty = vReceiptDetail.RECEIVED_QTY;
                        // With 40 open, a received quantity of 40 or less fills the order, and 41
                        // does not.
                        if (!(remainQty < receiveQty))
                        {
                            isFillOrder = true;
                        }
                    }
                }
            }

            return isFillOrder;
        }
        #endregion
    }
}
