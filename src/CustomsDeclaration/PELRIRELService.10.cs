/*
 * Builds inbound receipts from shipping orders and confirms pallets. CreatReturnReceipt makes one
 * return receipt for each selected production order and throws at the first validation or save
 * failure. AutoCreateReceipt scans orders by status and type that are not yet flagged in SO_UDF13
 * and builds a receipt from their pick rows. It can then receive, pick and ship, sets the flag on
 * success and commits once at the end. ReceiptConfirm checks that a pallet has open putaway tasks,
 * then pushes a confirmation and throws unless the reply status is "Y".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Security;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Cache;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Proxy;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.SystemSetting;
using SCM.WMS7.DTO;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using Quantum.Applications;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PELRIRELService : BaseService, ICYTJFService, IAppService, ICustomizedAllocateStrategy
    {
        /// <summary>
        /// 创建生产退料入库单
        /// </summary>
        /// <param name="id">出库单号，多个逗号分隔</param>
        public void CreatReturnReceipt(string id)
        {

            IWmsWorkContext ctx = _unity;
            string str = string.Empty;
            // Ids are split on commas without trimming, so "A, B" looks up " B" and finds no order
            // for it. A duplicate id does no harm because it is only used in a Contains filter.
            List<string> shippingOrderIds = id.Split(',').ToList<string>();
            var OrderList = _repo.GetByQuery<v_shipping_list>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID), true, false);

            var receiptService = _unity.Resolve<InboundInfoService>();
            // The error message below names these status codes as partially shipped, shipped and
            // closed. The same list also filters the detail rows at the query further down.
            List<int> orderStatusSc = new List<int>() { 55, 60, 150 };
            List<string> orderTypeSc = new List<string>() { "CSCBL", "CSCLL" };

            foreach (var order in OrderList)
            {
                // SO_UDF2 and SO_UDF6 are copied into R_UDF2 and R_UDF6 of the receipt, so both
                // must be present. Validation runs per order inside the loop, so orders earlier in
                // the list have already gone through SaveReceipt when a later one fails here.
                if (string.IsNullOrEmpty(order.SO_UDF2) || string.IsNullOrEmpty(order.SO_UDF6))
                {
                    throw new BusinessException(C.R("产成品编码/生产计划为空，不能生成生产补料单据"));
                }
                if (!orderTypeSc.Contains(order.ORDER_TYPE_SC))
                {
                    throw new BusinessException(C.R("单据类型非生产补料/领料，不能关联生成生产退料单据"));
                }
                if (!orderStatusSc.Contains(order.ORDER_STATUS_SC))
                {
                    throw new BusinessException(C.R("单据状态非部分发货、发货、关闭状态，不能关联生成生产退料单据"));
                }

                //封装入库单
                List<object> receiptList = new List<object>();
                // The receipt type, source, status, order feature and return reason are fixed.
                // R_UDF32 keeps the source shipping order id so the receipt can be traced back to
                // it.
                ReceiptEditDTO biz = new ReceiptEditDTO
                {
                    OWNER_ID = order.OWNER_ID,
                    RECEIPT_TYPE_SC = "RSCTK",
                    RECEIPT_FROM_SC = "FromManual",
                    RECEIPT_STATUS_SC = "10",
                    EXTERNAL_RECEIPT_ID2 = order.EXTERNAL_ORDER_ID,
                    R_UDF2 = order.SO_UDF2,
                    R_UDF6 = order.SO_UDF6,
                    R_UDF7 = order.SO_UDF7,
                    R_UDF32 = order.SHIPPING_ORDER_ID,
                    ORDER_FEATURE="1",
                    RETURN_REASON_SC= "TLYY01_SYS"
                };
                // The Contains check above only lets through exact "CSCLL" or "CSCBL", so exactly
                // one of these branches always sets R_UDF33.
                if (order.ORDER_TYPE_SC.ToUpper() == "CSCLL")
                {
                    biz.R_UDF33 = "LLTH";
                }
                else if(order.ORDER_TYPE_SC.ToUpper() =="CSCBL")
                {
                    biz.R_UDF33 = "BLTH";
                }
                List<ReceiptDetailEditDTO> receiptDetailList = new List<ReceiptDetailEditDTO>();
                ReceiptDetailEditDTO details = null;

                // Only detail rows whose status is 55, 60 or 150 become receipt lines. If none
                // match, the receipt is still saved with an empty detail list.
                var shipingPlanDetails = _repo.GetByQuery<v_shipping_detail_list>(x => x.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID && orderStatusSc.Contains(x.ORDER_STATUS_SC), true, false);

                foreach (var detail in shipingPlanDetails)
                {
                    details = new ReceiptDetailEditDTO
                    {
                        SKU_ID = detail.SKU_ID,
                        EXPECTED_QTY = detail.ORDER_QTY.Value,
                        RECEIPT_STATUS_SC = "10",
                        LOT_ATTR05 = string.IsNullOrWhiteSpace(detail.LOT_ATTR05) ? "业务组织" : detail.LOT_ATTR05,
                        LOT_ATTR09 = string.IsNullOrWhiteSpace(detail.LOT_ATTR09) ? "100" : detail.LOT_ATTR09,
                        LOT_ATTR10 = detail.LOT_ATTR10
                    }; 
                    receiptDetailList.Add(details);
                }
                biz.ReceiptDetailList = receiptDetailList;
                receiptList.Add(biz);

                //保存单据
                var result = receiptService.SaveReceipt("", receiptList, ctx);
                // Each result entry is cast to List<object>, where item 0 is a success flag
                // compared case-insensitively with "false" and item 1 is the message. The first
                // failure throws at once, so str only ever holds that one message.
                if (result != null && result.Count > 0)
                {
                    foreach (List<object> temp in result)
                    {
                        if (Convert.ToString(temp[0]).ToLower().Equals("false"))
                        {
                            str += temp[1]?.ToString();
                            throw new BusinessException(str);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// 生成入库指令
        /// </summary>
        /// <param name="ORDER_TYPE_SC">订单类型</param>
        ///<param name="ORDER_STATUS_SC">订单状态</param>
        ///<param name="IsAutoReceiving">自动收货(Y/N)</param>
        ///<param name="IsClearLpn">清空lpn号(Y/N)</param>
        public void AutoCreateReceipt(string ORDER_STATUS_SC, string ORDER_TYPE_SC, string IsAutoReceiving, string IsClearLpn)
        {
            IWmsWorkContext ctx = _unity;
            var str = string.Empty;
            var receiptService = _unity.Resolve<InboundInfoService>();
            var bistService = _unity.Resolve<ShippingAppService>();
            var pickservice = _unity.Resolve<PickAppService>();
            CacheShippingOrderRelatedData cache = _unity.Resolve<CacheShippingOrderRelatedData>();

            // A status string such as "55,60" becomes [55, 60]. A non-numeric entry makes
            // Convert.ToInt32 throw FormatException before any order is read. Type codes are not
            // trimmed, so a space after a comma makes that type match nothing.
            List<string> orderStatusList = ORDER_STATUS_SC.Split(',').ToList();
            List<int> orderStatusList2 = orderStatusList.ConvertAll(x => Convert.ToInt32(x));
            List<string> orderTypeList = ORDER_TYPE_SC.Split(',').ToList();
            // Excluding SO_UDF13 == "Y" makes repeated runs skip orders this method has already
            // turned into receipts.
            var orders = _repo.GetByQuery<v_shipping_list>(p => orderStatusList2.Contains(p.ORDER_STATUS_SC) && orderTypeList.Contains(p.ORDER_TYPE_SC) && (p.SO_UDF13 != "Y"), true);

            foreach (var biz in orders)
            {
                //获取出库明细
                var details = _repo.GetByQuery<v_shipping_pick_list>(x => x.SHIPPING_ORDER_ID == biz.SHIPPING_ORDER_ID, true);
                // A query result is a collection, so an order with no pick rows usually comes
                // through as empty rather than null. An empty list is skipped the same way as null.
                if (details == null || !details.Any())
                {
                    LogEx.LogInfo($"{biz.SHIPPING_ORDER_ID}订单没有分配明细数据 跳过");
                    continue;
                }

                LogEx.LogInfo($"-------开始处理{biz.SHIPPING_ORDER_ID}数据");
                // str is reset for each order so that one order's failure messages do not mark the
                // next order as failed.
                str = string.Empty;
                // The flag is set on this shipping_udf row when the save succeeds. No separate
                // save appears before the Commit at the end of the method.
                var udf = _repo.GetByID<shipping_udf>(biz.SHIPPING_ORDER_ID);
                try
                {
                    //封装入库单
                    List<object> list = new List<object>();
                    // The receipt reuses the order's type code and keeps the shipping order id as
                    // its external id.
                    ReceiptEditDTO rcv = new ReceiptEditDTO
                    {
                        OWNER_ID = biz.OWNER_ID,
                        RECEIPT_TYPE_SC = biz.ORDER_TYPE_SC,
                        RECEIPT_FROM_SC = "FromManual",
                        RECEIPT_STATUS_SC = "10",
                        EXTERNAL_RECEIPT_ID = biz.SHIPPING_ORDER_ID,
                    };
                    List<ReceiptDetailEditDTO> rcvDetail = new List<ReceiptDetailEditDTO>();
                    ReceiptDetailEditDTO tmpRec;
                    foreach (var detail in details)
                    {
                        tmpRec = new ReceiptDetailEditDTO
                        {
                            SKU_ID = detail.SKU_ID,
                            EXPECTED_QTY = detail.ALLOCATED_QTY + detail.PICKED_QTY + detail.SHIPPED_QTY,
                            RECEIPT_STATUS_SC = "10",
                            RECEIPT_DATE = detail.RECEIPT_DATE,
                            UOM_ID = detail.UOM_ID,
                            LPN_ID = IsClearLpn == "Y" ? null : detail.LPN_ID
                        };
                        rcvDetail.Add(tmpRec);
                    }
                    rcv.ReceiptDetailList = rcvDetail;
                    list.Add(rcv);
                    // Only an exact "Y" runs receiving, picking and shipping. Any other value,
                    // including "y", only saves the receipt.
                    if (IsAutoReceiving == "Y")
                    {
                        LogEx.LogInfo(C.R("开始创建入库订单"));
                        var result = receiptService.SaveReceipt("", list, ctx);
                        if (result != null && result.Count > 0)
                        {
                            foreach (List<object> temp in result)
                            {
                                // 校验成功的才自动收货
                                if (Convert.ToString(temp[0]).ToLower().Equals("false"))
                                {
                                    str += temp[1]?.ToString();
                                }
                            }
                        }
                        //更新订单自定义字段
                        if (string.IsNullOrEmpty(str))
                        {
                            // RECEIPT_ID is read from the DTO only after SaveReceipt, so both the
                            // log and BatchReceiving below depend on the value that the save
                            // leaves there.
                            LogEx.LogInfo(C.R($"创建入库订单成功：{rcv.RECEIPT_ID}/更新{biz.SHIPPING_ORDER_ID}自定义13为Y"));
                            udf.SO_UDF13 = "Y";

                            #region 自动收货
                            LogEx.LogInfo($"{rcv.RECEIPT_ID}开始自动收货");
                            // Receiving, picking and shipping failures are only logged, with the
                            // first failing message of each. The chain goes on, and SO_UDF13 is
                            // already set to "Y".
                            var res = receiptService.BatchReceiving(rcv.RECEIPT_ID, "0", null);
                            if (res.Any(n => n.IS_OK == "N"))
                            {
                                LogEx.LogInfo($"自动收货失败:{res.First(n => n.IS_OK == "N").ERROR_MSG}");
                            }
                            var pickres = pickservice.AutoPickAsPossible(biz.SHIPPING_ORDER_ID, null, null);
                            if (!pickres.Any())
                            {
                                LogEx.LogInfo("没有可拣货数据");
                            }
                            if (pickres.Any(n => n.IS_OK == "N"))
                            {
                                LogEx.LogInfo($"自动拣货失败:{pickres.First(n => n.IS_OK == "N").ERROR_MSG}");
                            }
                            // This reload runs between picking and shipping, so
                            // AutoShippingAsPossible starts only after the cached order data has
                            // been reloaded.
                            cache.ReloadOrder();
                            var bistres = bistService.AutoShippingAsPossible(biz.SHIPPING_ORDER_ID, null, null);
                            if (!bistres.Any())
                            {
                                LogEx.LogInfo("没有可发货数据");
                            }
                            if (bistres.Any(n => n.IS_OK == "N"))
                            {
                                LogEx.LogInfo($"自动发货失败:{bistres.First(n => n.IS_OK == "N").ERROR_MSG}");
                            }
                            #endregion
                            // Skips the failure log below, which is only reached when str holds
                            // save errors.
                            continue;
                        }
                        LogEx.LogInfo($"{biz.SHIPPING_ORDER_ID}创建对应入库单失败！原因：{str}");
                    }
                    else
                    {
                        LogEx.LogInfo(C.R($"开始创建入库订单"));
                        var result = receiptService.SaveReceipt("", list, ctx);
                        if (result != null && result.Count > 0)
                        {
                            foreach (List<object> temp in result)
                            {
                                if (Convert.ToString(temp[0]).ToLower().Equals("false"))
                                {
                                    str += temp[1]?.ToString();
                                }
                            }
                        }
                        if (string.IsNullOrEmpty(str))
                        {
                            LogEx.LogInfo(C.R($"创建入库订单成功 更新{biz.SHIPPING_ORDER_ID}自定义13为Y"));
                            udf.SO_UDF13 = "Y";
                        }
                        else
                            LogEx.LogInfo($"{biz.SHIPPING_ORDER_ID}创建对应入库单失败！原因：{str}");
                    }
                }
                catch (Exception e)
                {
                    // Any exception is logged and the loop moves on to the next order. The single
                    // Commit below still runs for all the orders processed so far.
                    LogEx.LogInfo($"执行异常{e.Message}");
                    continue;
                }

            }
            _unitofWork.Commit();
        }
        #region 判断返回
        /// <summary>
        /// 托盘检查
        /// </summary>
        /// <param name="lpnId">托盘条码</param>
        public void ReceiptConfirm(string lpnId, string inboundPosition)
        {
            //校验托盘
            CheckLpn(lpnId);
            // The target address comes from the sub-configuration entry "ReceiptConfirmUrl", and
            // CheckUrl receives that key name along with the value.
            var url = CommonMethod.GetSubConfig(_unity, "ReceiptConfirmUrl");
            CheckUrl(url, "ReceiptConfirmUrl");

            // The payload uses snake_case field names, and its five udf fields are always sent
            // empty.
            var receiptConfirm = new
            {
                lpn_id = lpnId,
                inbound_position = inboundPosition,
                udf1 = string.Empty,
                udf2 = string.Empty,
                udf3 = string.Empty,
                udf4 = string.Empty,
                udf5 = string.Empty
            };
            ServiceClient cilent = new ServiceClient(url);
            dynamic resp = cilent.Push<object, object>("", receiptConfirm);
            LogEx.LogInfo(string.Format("ReceiptConfirm:{0}", JsonConvert.JsonSerializer(resp)));
            // resp is dynamic, so status is resolved at run time. The null check short-circuits
            // first, and resp?.message puts an empty reason into the error when resp is null.
            if (resp == null || resp.status != "Y")
            {
                //返回结果判断
                throw new BusinessException(string.Format("WCS返回失败，失败原因：{0}", resp?.message));
            }

        }

        /// <summary>
        /// Rejects a pallet code that is blank, or whose length IsNotIn reports as not among 7 and
        /// 8. It then requires at least one putaway_detail for that LPN in the New or Processing
        /// state; otherwise it throws.
        /// </summary>
        private void CheckLpn(string lpnId)
        {
            if (string.IsNullOrWhiteSpace(lpnId) || lpnId.Length.IsNotIn(new[] { 7, 8 }))
            {
                throw new BusinessException(C.R("扫描托盘[" + lpnId + "]有误,请检查!"));
            }
            var status = new List<int> {
                PutawayStatus.New,
                PutawayStatus.Processing
            };

            var taskList = _repo.GetByQuery<putaway_detail>(p => p.LPN_ID == lpnId && status.Contains(p.PT_STATUS_SC), true, false);

            if (taskList == null || !taskList.Any())
            {
                throw new BusinessException(C.R("扫描托盘[" + lpnId + "]无上架任务,请检查!"));
            }

        }

        /// <summary>
        /// 校验订单不能有某状态
        /// </summary>
        /// <param name="currentStatus"></param>
        /// <param name="status"></param>
        private void CheckCannotOrderStatus(int currentStatus, params int[] status)
        {
            // An empty status list never throws. The message lists the display names of every
            // forbidden status, not only the current one. For example, current 60 with {55, 60}
            // throws and names both 55 and 60.
            if (status.Length > 0 && status.Contains(currentStatus))
            {
                var sys = new SysCodeSetting(SysCodeSetting.ORDER_STATUS, null);
                throw new BusinessException(string.Format(C.R("订单是[{0}]状态,不允许操作"), string.Join(",", status.Select(n => sys.GetDetailName(n.ToString())))));
            }
        }

        /// <summary>
        /// 校验订单必须是某状态
        /// </summary>
        /// <param name="currentStatus"></param>
        /// <param name="status"></param>
        private void CheckOrderStatus(int currentStatus, params int[] status)
        {
            // This is the reverse check: it throws when the current status is missing from a
            // non-empty list, and an empty list always passes.
            if (status.Length > 0 && !status.Contains(currentStatus))
            {
                var sys = new SysCodeSetting(SysCodeSetting.ORDER_STATUS, null);
                throw new BusinessException(string.Format(C.R("订单不是[{0}]状态"), string.Join(",", status.Select(n => sys.GetDetailName(n.ToString())))));
            }
        }

        #endregion
    }
}
