/*
 * Validates pallet (LPN) receipts and decides whether a production receipt can directly fill an
 * open shipping order. The receipt check compares the pallet's inventory location with the
 * receiving location. FillOrderTips and IsFillOrder look up the shipping order whose ID is stored
 * in the receipt's R_UDF10, require it and its detail to be neither closed nor cancelled, skip
 * lots marked as month-end in transit, and compare lot-attribute keys of the receipt and shipping
 * detail. The Check helpers turn a missing record or a bad value into a BusinessException, so
 * callers can use their inputs without further null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.Mobile.ApiRets;
using SCM.Contract.Mobile.Search;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.DALBEDEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using Enum = Quantum.FrameWorkCore.Domain.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService,IYLYNService, IAppService
    {
        /// <summary>
        /// 检查PDA上的库位是否和被收货的拖盘所在库位一致
        /// </summary>
        /// <param name="receiptDetail"></param>
        /// <param name="receiptHistoryDetail"></param>
        private void CheckReceiveLoc(receipt_detail receiptDetail, receipt_detail_history receiptHistoryDetail)
        {
            //新建收货项和STAGE库要排除在外
            if (receiptDetail.RECEIPT_STATUS_SC != ReceiptStatus.New)
            {
                // Reads the shared _inv field rather than a parameter, so the pallet's inventory
                // record must be loaded before this is called; a mismatch stops the receipt with
                // an exception naming both locations.
                if (!IsLpnLocSame(_inv, receiptHistoryDetail.LOC))
                {
                    throw new BusinessException(C.R("LPN库存货位[" + _inv?.LOC + "]和收货货位[" + receiptHistoryDetail.LOC + "]不一致，请检查!"));
                }
            }
        }

        /// <summary>
        /// Returns true when there is no inventory record or it sits in STAGE (matched
        /// case-insensitively through ToUpper), so only a pallet already stored at a real location
        /// has to match the receiving location.
        /// </summary>
        private bool IsLpnLocSame(vinventory inv,string loc)
        {
            if (inv == null)
            {
                return true;
            }
            if (inv.LOC.ToUpper() == "STAGE")
            {
                return true;
            }

            // Plain string equality, so the final comparison is case-sensitive: "A01" and "a01"
            // count as different locations.
            return inv?.LOC == loc;
        }

       

        /// <summary>
        /// Always starts by setting IS_FILL_ORDER to false with a tip telling the operator to put
        /// away at the system-suggested location. Only when every check below passes is it switched
        /// to true, with a tip naming the customer and trailer.
        /// </summary>
        private void FillOrderTips(ReceiptDetailEditYN resDto, v_receipt_list receiptOrder)
        {
            resDto.IS_FILL_ORDER = false;

            resDto.FILL_ORDER_TIPS = C.R("该托盘[" + resDto.LPN_ID + "]单号[" + resDto.RECEIPT_ID + "]货品[" + resDto.SKU_ID +
                                         "]不满足订单的实际需求,请按照系统给出的上架货位进行上架操作");
            // Only receipts of type "生产入库" that carry a shipping order ID in R_UDF10 are
            // considered; any other receipt keeps the default tip.
            if (!string.IsNullOrEmpty(receiptOrder.R_UDF10) && receiptOrder.RECEIPT_TYPE_SC == "生产入库") //空值会EF会映射不出sql，无法查询
            {
                    var shippingOrder = _repo.Get<v_shipping_list>(p=>p.SHIPPING_ORDER_ID == receiptOrder.R_UDF10, false);
                    // Throws when R_UDF10 names no shipping order, so a bad reference blocks the
                    // caller instead of silently leaving the default tip.
                    CheckShippingOrderExists(shippingOrder, receiptOrder.R_UDF10);

                    List<int> status = new List<int>()
                    {
                        CommonStatus.Closed,
                        CommonStatus.Cancelled,
                    };
                    
                    // A closed or cancelled shipping order leaves the default tip. Otherwise the
                    // detail is looked up by the same order ID alone, and a missing detail also
                    // throws.
                    if (!status.Contains(shippingOrder.ORDER_STATUS_SC))
                    {
                        //只有出库单未关闭的状态查询才有意义,否则Res仍为null
                        var shippingOrderDetail = _repo.Get<v_shipping_detail_list>(p=>p.SHIPPING_ORDER_ID == receiptOrder.R_UDF10,
                            false);
                        CheckShippingOrderDetailExists(shippingOrderDetail, receiptOrder.R_UDF10);
                        if (!status.Contains(shippingOrderDetail.ORDER_STATUS_SC))
                        {
                            //未关闭的场合
                            if (!IsAutoHold(resDto.LOT_ATTR04))
                            {
                                //排除月底在途料
                                var receiptCompareStr =
                                    CommonMethod.GenerateUniqueKey(resDto,
                                        ReflectionTool.GetPropertyInfosFromCache(typeof(LotAttributeEditDTO))
                                            .Select(p => p.Name).ToList().ToArray());
                                
                                var shippingCompareStr =
                                    CommonMethod.GenerateUniqueKey(shippingOrderDetail,
                                        ReflectionTool.GetPropertyInfosFromCache(typeof(LotAttributeEditDTO))
                                            .Select(p => p.Name).ToList().ToArray());

                                // Both keys are generated over the same property names taken from
                                // LotAttributeEditDTO. The pallet therefore fills the order only
                                // when the receipt DTO and the shipping detail agree on every
                                // attribute in that set.
                                if (receiptCompareStr == shippingCompareStr)
                                {
                                    resDto.IS_FILL_ORDER = true;
                                    resDto.FILL_ORDER_TIPS = C.R("该托盘[" + resDto.LPN_ID + "]已用于客户[" +
                                                                 shippingOrder.CUSTOMER_NAME + "]车号[" +
                                                                 shippingOrder.TRAILER_NUMBER + "]的发货，请按照实际情况进行托盘收货上架!");
                                }
                            }
                        }
                    }
            }
        }

        /// <summary>
        /// 是否月底在途料
        /// </summary>
        /// <param name="lotAttr4"></param>
        /// <returns></returns>
        private bool IsAutoHold(string lotAttr4)
        {
            // Case-sensitive substring test, so "XMDY" returns true and "mdy" returns false. A
            // null value returns false, which means a lot without LOT_ATTR04 is treated as not
            // month-end in transit.
            return lotAttr4 != null && lotAttr4.Contains("MDY");
        }

        /// <summary>
        /// 备料接口-更新LPN ID
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="udf1"></param>
        public void UpdateLpn(string lpnId, string udf1)
        {
            // CheckLpnExists throws if no pallet has this ID, so the field is never set on a
            // missing record.
            var lpnModel = _repo.Get<lpn>(p=>p.LPN_ID == lpnId, false);
            CheckLpnExists(lpnModel);
            lpnModel.LPN_UDF1 = udf1;
            // Runs after the UDF change and before _repo.Update, so whatever it fills is saved in
            // the same update.
            AutoFillModelData(lpnModel);
            _repo.Update(lpnModel);
        }

        private void CheckLpnExists(lpn lpnModel)
        {
            if (lpnModel == null)
            {
                throw new BusinessException(C.R("托盘不存在或已删除,请检查!"));
            }
        }

        /// <summary>
        /// Requires a location whose COLUMN text is a positive integer and whose LOC_LEVEL is set
        /// and positive. For example, COLUMN "5" with level 2 passes, while "0", "-3", "A3" or an
        /// empty column throw. Because of short-circuit evaluation, Convert.ToInt32 only runs after
        /// TryParse has succeeded, so it cannot throw on non-numeric text.
        /// </summary>
        private void CheckLocColumnLayer(location loc)
        {
            if (loc == null)
            {
                throw new BusinessException(C.R("货位不存在或已删除"));
            }

            int ColumnValue = 0;
            if (string.IsNullOrEmpty(loc.COLUMN)
                || !int.TryParse(loc.COLUMN, out ColumnValue)
                || Convert.ToInt32(loc.COLUMN) <= 0
            )
            {
                throw new BusinessException(C.R("货位[" + loc.LOC + "]列应为大于0的整数,请检查!"));
            }

            // A null level is rejected explicitly before the range test.
            if (loc.LOC_LEVEL == null || loc.LOC_LEVEL <= 0)
            {
                throw new BusinessException(C.R("货位[" + loc.LOC + "]层应为大于0的整数,请检查!"));
            }
        }

        /// <summary>
        /// The three overloads differ only in input type and message: a null single detail, a null
        /// or empty list, or a null view row.
        /// </summary>
        private void CheckReceiptDetailExists(receipt_detail receiptDetail)
        {
            if (receiptDetail == null)
            {
                throw new BusinessException(C.R("当前托盘信息自动采集失败，请联系人工进行采集"));
            }
        }

        private void CheckReceiptDetailExists(List<receipt_detail> receiptDetailList)
        {
            if (receiptDetailList == null || !receiptDetailList.Any())
            {
                throw new BusinessException(C.R("未查到符合条件的入库明细"));
            }
        }

        private void CheckReceiptDetailExists(v_receipt_detail_list receiptDetail)
        {
            if (receiptDetail == null)
            {
                throw new BusinessException(C.R("未查到符合条件的入库明细"));
            }
        }

        private void CheckReceiptExists(v_receipt_list receiptOrder, string receiptId)
        {
            if (receiptOrder == null)
            {
                throw new BusinessException(C.R("单号[" + receiptId + "]未查到符合条件的入库单"));
            }
        }

        private void CheckShippingOrderExists(v_shipping_list order, string orderId)
        {
            if (order == null)
            {
                throw new BusinessException(C.R("单号[" + orderId + "]未查到符合条件的出库单"));
            }
        }
        
        private void CheckShippingOrderDetailExists(v_shipping_detail_list orderDetail, string orderId)
        {
            if (orderDetail == null)
            {
                throw new BusinessException(C.R("单号[" + orderId + "]未查到符合条件的出库单明细"));
            }
        }

        /// <summary>
        /// 是否补单
        /// </summary>
        /// <param name="receiptOrder"></param>
        /// <param name="vReceiptDetail"></param>
        /// <param name="shippingOrder"></param>
        /// <param name="vShippingDetail"></param>
        /// <returns></returns>
        private bool IsFillOrder(v_receipt_list receiptOrder, v_receipt_detail_list vReceiptDetail, v_shipping_list shippingOrder,
            v_shipping_detail_list vShippingDetail)
        {
            // Unlike FillOrderTips, this works on records the caller has already loaded. It
            // returns false instead of throwing when the shipping order or detail is null, matches
            // receipt type "ProductReceipt", and compares only LOT_ATTR01.
            bool isFillOrder = false;
            if (!string.IsNullOrEmpty(receiptOrder.R_UDF10) && receiptOrder.RECEIPT_TYPE_SC == "ProductReceipt")
            {

                if (!IsAutoHold(vReceiptDetail.LOT_ATTR04) && shippingOrder != null)
                {
                    List<int> status = new List<int>()
                    {
                        CommonStatus.Closed,
                        CommonStatus.Cancelled,
                    };

                    if (!status.Contains(shippingOrder.ORDER_STATUS_SC) && vShippingDetail !=null)
                    {
                        //未关闭的场合
                        if (!status.Contains(vShippingDetail.ORDER_STATUS_SC))
                        {
                            List<string> lotLists = new List<string>()
                            {
                                "LOT_ATTR01",
                            };
                            string receiptCompareStr =
                                CommonMethod.GenerateUniqueKey(vReceiptDetail, lotLists.ToArray());
                            string shippingCompareStr =
                                CommonMethod.GenerateUniqueKey(vShippingDetail, lotLists.ToArray());

                            if (receiptCompareStr == shippingCompareStr)
                            {
                                // The outstanding quantity is the order total minus the allocated,
                                // picked and shipped totals, and the pallet fills the order when
                                // that is at least RECEIVED_QTY. For example, 100 ordered, 30
                                // allocated, 20 picked and 10 shipped leaves 40, so a receipt of
                                // 40 returns true and one of 41 returns false.
                                if (!(shippingOrder.TOTAL_ORDER_QTY - shippingOrder.TOTAL_ALLOCATED_QTY -
                                    shippingOrder.TOTAL_PICKED_QTY - shippingOrder.TOTAL_SHIPPED_QTY <
                                    vReceiptDetail.RECEIVED_QTY))
                                {
                                    isFillOrder = true;
                                }
                            }
                        }

                    }
                }
            }

            // Stays false whenever any of the conditions above fails.
            return isFillOrder;
        }
        
        
    }
}
