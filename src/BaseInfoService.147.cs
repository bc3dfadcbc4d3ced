/*
 * Holds part of BaseInfoService: folding stockup rows into groups, a scheduled job that receives
 * inbound notices from the shipment history of matching outbound orders, customer SKU conversion
 * for shipping order edits, and entry points that hand cancelling, receiving and putaway to other
 * methods. The automatic receiving job resolves its repository and ReceivingProcessor from the
 * unity field and opens one database transaction per receipt through _unitofWork. CancelReceipt
 * and AutoPutaway use a local unity container built from the warehouse config instead of the
 * field. ConvertCustomerSku runs its steps in a fixed order: decide whether any line needs work,
 * check owner and customer, then fill and validate.
 */
using AutoMapper.QueryableExtensions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Views;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.WebWork.CacheManage;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.WebApi;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.Mobile.Query;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.CodeDom;
using Panda.DynamicWebApi;
using System.Data;
using SCM.WMS7.Model.RelationshipModels;
using System.Linq.Expressions;
using SCM.WMS7.DTO.WebApi.Response;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Its DataContext opens the per-receipt transaction in the automatic receiving job, and
        /// its Commit saves pending changes both inside that transaction and after the receipt flag
        /// update.
        /// </summary>
        UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Handles the ID lookups by external number, the cancelling and the auto putaway that the
        /// interface methods below hand off.
        /// </summary>
        InboundInfoService _inboundInfoService;

        /// <summary>
        /// Container used by the automatic receiving job to resolve the repository and the
        /// receiving processor; CancelReceipt and AutoPutaway declare a local of the same name that
        /// hides it.
        /// </summary>
        IWmsWorkContext unity;

        QueryModel Query;

        List<SyncResult> execResult;

        /// <summary>
        /// Kept so later processing can use it; set only through SetAdditionalProcess here.
        /// </summary>
        SCM.WMS7.Service.Common.Processor.IAdditionProcessor<string> additionalProcess;

        /// <summary>
        /// Rows whose selected fields give the same generated key collapse into one row. That row
        /// is a copy of the group's first row with STOCKUP_QTY and PICKED_QTY summed. For example,
        /// two rows with STOCKUP_QTY 3 and 5 under one key yield a single row with 8.
        /// </summary>
        public List<ShippingStockupDetailQueryDTO> ToGroupStockupDatasByFieldIds(List<ShippingStockupDetailQueryDTO> data, List<string> groupFieldIds)
        {
            // With no data or no group fields the input list itself is returned, so a null input
            // comes back as null.
            if (data == null || data.Count == 0 || groupFieldIds == null || !groupFieldIds.Any())
            {
                return data;
            }
            var list = new List<ShippingStockupDetailQueryDTO>();
            var dict = new Dictionary<string, List<ShippingStockupDetailQueryDTO>>();
            var arr = groupFieldIds.ToArray();
            foreach (var item in data)
            {
                var key = new ShippingStockupDetailQueryDTO();
                // The key DTO starts empty and is filled from the row through Extend with the
                // group field ids. GenerateUniqueKey then turns it into the string that decides
                // which group the row joins.
                key.Extend(item, string.Empty, false, null, arr);
                var newKey = CommonMethod.GenerateUniqueKey(key);
                if (!dict.ContainsKey(newKey))
                {
                    dict.Add(newKey, new List<ShippingStockupDetailQueryDTO>());
                }
                dict[newKey].Add(item);
            }
            foreach (var item in dict)
            {
                var unityData = item.Value.First();
                // Mapping to a new instance keeps the summed totals from being written into the
                // caller's original first row.
                var cloneData = WmsAutoMapper.Mapper.Map<ShippingStockupDetailQueryDTO, ShippingStockupDetailQueryDTO>(unityData);
                cloneData.STOCKUP_QTY = item.Value.Sum(d => d.STOCKUP_QTY);
                cloneData.PICKED_QTY = item.Value.Sum(d => d.PICKED_QTY);
                list.Add(cloneData);
            }
            return list;
        }

        #region 供接口定时任务调用
        /// <summary>
        /// 该任务是把满足条件的的入库通知单更新为已完成状态
        /// 换言之，当客户无法传输入库完成信息时，WMS定时更新入库通知单使入库流水完整（如销售退货）
        /// 此时入库通知单类型请加入到<see cref="WmsAutomaticReceivingOrderTypes"/>配置参数中
        /// </summary>
        /// <param name="orderType">入库类型</param>
        /// <param name="transactionId">跟踪号</param>
        public void WmsShippingOrderAutomatiReceiving(List<string> orderType, String transactionId)
        {
            // Tags every log line of this run with the caller's tracking number.
            LogEx.SetTransactionId(transactionId);
            var _CrudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            try
            {
                // Picks receipts of the configured types in status 10 whose R_UDF20 is "N". A
                // receipt is set to "Y" only after success, so failed receipts are picked up again
                // on the next run.
                var rdata = _CrudRepositoryBase.GetByQuery<v_receipt_list>(o =>
                    orderType.Contains(o.RECEIPT_TYPE_SC) && // 单据类型包括配置文件中
                    o.RECEIPT_STATUS_SC == 10 &&
                    o.R_UDF20 == "N"); // 未生成

                if (!rdata.Any())
                {
                    LogEx.LogInfo(string.Format(C.R("WebApiOutboundService_000026"), orderType.JsonSerializer(false)));
                    return;
                }
                // Blank external numbers are dropped, because the link to an outbound order is
                // EXTERNAL_ORDER_ID equal to the receipt's EXTERNAL_RECEIPT_ID.
                var receiptExId2s = rdata.Select(r => r.EXTERNAL_RECEIPT_ID).Distinct().Where(r => !string.IsNullOrEmpty(r)).ToList();
                if (receiptExId2s == null || !receiptExId2s.Any())
                {
                    LogEx.LogInfo(C.R("WebApiOutboundService_000027"));
                    return;
                }
                var orderData = _CrudRepositoryBase.GetByQuery<shipping_order>(o =>
                                     receiptExId2s.Contains(o.EXTERNAL_ORDER_ID) && // 外部单号
                                     (o.ORDER_STATUS_SC == OrderStatus.Shipped || o.ORDER_STATUS_SC == CommonStatus.Closed));// 出库状态为出库完成或关闭
                if (!orderData.Any())
                {
                    LogEx.LogInfo(string.Format(C.R("WebApiOutboundService_000028"), receiptExId2s.JsonSerializer(false))); 
                    return;
                }
                //关联入库单和出库单
                var shippingOrderIds = orderData.Select(s => s.SHIPPING_ORDER_ID).ToList();
                // Details and shipment history for all matched orders are loaded once and then
                // filtered in memory for each receipt and line.
                var shippingDetailData = _CrudRepositoryBase.GetByQuery<shipping_order_detail>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID));
                var shippingDetailHistory = _CrudRepositoryBase.GetByQuery<shipping_detail_history>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID));
                // With no order details at all the whole run ends here. Missing history is only
                // checked line by line further down.
                if (!shippingDetailData.Any())
                {
                    LogEx.LogInfo(string.Format(C.R("WebApiOutboundService_000029"), shippingOrderIds.JsonSerializer(false)));
                    return;
                }
                unity.Resolve<InboundInfoService>();
                // One processor instance serves every receipt line, so each line calls Init, then
                // SetProcessData, then Exceute in that order.
                var receivingProcess = unity.Resolve<ReceivingProcessor>();
                foreach (var item in rdata)
                {
                    //入库单
                    var shippingOrder = orderData.FirstOrDefault(s => s.EXTERNAL_ORDER_ID == item.EXTERNAL_RECEIPT_ID);
                    if (shippingOrder == null)
                    {
                        LogEx.LogInfo(string.Format(C.R("WebApiOutboundService_000030"), string.Join(", ", receiptExId2s)));
                        continue;
                    }

                    var receiptDetailData = _CrudRepositoryBase.GetByQuery<receipt_detail>(r => r.RECEIPT_ID == item.RECEIPT_ID);
                    if (!receiptDetailData.Any())
                    {
                        LogEx.LogInfo(string.Format(C.R("WebApiOutboundService_000031"), item.RECEIPT_ID));
                        continue;
                    }
                    // Receipt lines and order lines are paired by EXTERNAL_LINE_ID, not by their
                    // internal line ids.
                    var receiptLineIds = receiptDetailData.Select(r => r.EXTERNAL_LINE_ID).ToList();
                    List<string> errorResult = new List<string>();
                    var orderDetails = shippingDetailData?.FindAll(d => d.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID && receiptLineIds.Contains(d.EXTERNAL_LINE_ID));
                    if (orderDetails == null || !orderDetails.Any())
                    {
                        LogEx.LogInfo(string.Format(C.R("WebApiOutboundService_000032"), shippingOrder.SHIPPING_ORDER_ID));
                        continue;
                    }
                    // Each receipt gets its own transaction, so all of its lines are received
                    // together or none are.
                    using (var heldtx = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            foreach (var receiptDetail in receiptDetailData)
                            {
                                // A failing line records its message and breaks out of the loop.
                                // The remaining lines of that receipt are skipped, and the check
                                // after the loop rolls the transaction back.
                                try
                                {
                                    var orderDetail = orderDetails.FirstOrDefault(d => d.EXTERNAL_LINE_ID == receiptDetail.EXTERNAL_LINE_ID);
                                    if (orderDetail == null)
                                    {
                                        throw new BusinessException(string.Format(C.R("WebApiOutboundService_000033"), receiptDetail.EXTERNAL_LINE_ID));
                                    }

                                    //获取履历数据
                                    var hisSysVoucherH = shippingDetailHistory?.FindAll(s => orderDetail.LINE_ID == s.ORDER_LINE_ID && s.SHIPPING_ORDER_ID == orderDetail.SHIPPING_ORDER_ID);
                                    if (hisSysVoucherH == null || !hisSysVoucherH.Any())
                                    {
                                        throw new BusinessException(string.Format(C.R("WebApiOutboundService_000034"), orderDetail.SHIPPING_ORDER_ID, receiptDetail.EXTERNAL_LINE_ID));
                                    }

                                    var rHistoryList = new List<ReceiptDetailHistoryEditDTO>();
                                    foreach (var hisItem in hisSysVoucherH)
                                    {
                                        // Each shipment history row of the matched order line
                                        // becomes one receipt history row, carrying over its
                                        // mapped fields.
                                        var receiptDetailHistory = hisItem.MapData(new ReceiptDetailHistoryEditDTO());
                                        receiptDetailHistory.RECEIPT_ID = item.RECEIPT_ID;
                                        receiptDetailHistory.RECEIPT_LINE_ID = receiptDetail.LINE_ID;
                                        // A fresh GUID per row keeps the generated history rows
                                        // distinct, since several can come from one line.
                                        receiptDetailHistory.GUID = Guid.NewGuid().ToString("N");// 随机数
                                        receiptDetailHistory.LOC = orderDetail.LOC;
                                        // Each history row is received with the quantity shipped
                                        // on that row. A missing shipped quantity becomes 0.
                                        receiptDetailHistory.RECEIVED_QTY = hisItem.SHIPPED_QTY.GetValueOrDefault();
                                        receiptDetailHistory.RECEIPT_DATE = DateTime.Now;
                                        // User fields copied from the shipment history are cleared
                                        // first, so AutoFillModelData can set them for the current
                                        // context.
                                        receiptDetailHistory.ClearInDtoUserInfo();
                                        AutoFillModelData(receiptDetailHistory);
                                        rHistoryList.Add(receiptDetailHistory);
                                    }
                                    receivingProcess.Init(receiptDetail);
                                    receivingProcess.SetProcessData(rHistoryList);
                                    receivingProcess.Exceute();
                                }
                                catch (Exception exception)
                                {
                                    var errorMsg = string.Format(C.R("WebApiOutboundService_000035"),receiptDetail.RECEIPT_ID,receiptDetail.LINE_ID, exception.Message);
                                    errorResult.Add(errorMsg);
                                    LogEx.LogInfo(errorMsg);
                                    break;
                                }
                            }
                            if (errorResult.Any())
                            {
                                heldtx.Rollback();
                            }
                            else
                            {
                                // Pending unit-of-work changes are saved while the transaction is
                                // still open, so the commit that follows makes them final
                                // together.
                                _unitofWork.Commit();
                                heldtx.Commit();
                            }

                        }
                        catch (Exception exception)
                        {
                            // An error outside the per-line handling rolls back and rethrows. The
                            // outer catch then logs it, which ends the whole run, and later
                            // receipts in rdata are not processed.
                            heldtx.Rollback();
                            var errorMsg = string.Format(C.R("WebApiOutboundService_000036"),item.RECEIPT_ID, exception.Message);
                            errorResult.Add(errorMsg);
                            throw new BusinessException(errorMsg);
                        }
                    }
                    // The receipt flag update happens after the transaction has closed and is
                    // committed separately. On failure only the remark changes and R_UDF20 stays
                    // "N".
                    var ruData = _CrudRepositoryBase.Get<receipt_udf>(ru => ru.RECEIPT_ID == item.RECEIPT_ID); 

                    if (errorResult.Any())
                    {
                        ruData.R_REMARK = string.Format(C.R("WebApiOutboundService_000037"), item.RECEIPT_ID, string.Join(", ", errorResult));
                    }
                    else
                    {
                        ruData.R_UDF20 = "Y";
                        ruData.R_REMARK = string.Format(C.R("WebApiOutboundService_000038"), item.RECEIPT_ID);
                    }
                    AutoFillModelData(ruData);
                    _CrudRepositoryBase.Update(ruData);
                    _unitofWork.Commit();
                }
            }
            catch (Exception ex)
            {
                // Every failure ends in a log entry, so the job itself never throws to its
                // scheduler.
                LogEx.LogInfo(string.Format(C.R("WebApiOutboundService_000039"), ex.Message));
            }
            LogEx.LogInfo(C.R("WebApiOutboundService_000040"));
        }
        #endregion
        #region 供接口调用

        /// <summary>
        /// 转换客户SKU
        /// </summary>
        /// <param name="shippingOrderEdit"></param>
        public void ConvertCustomerSku(ShippingOrderEditDTO shippingOrderEdit)
        {
            // Nothing happens unless some line has a customer SKU but no SKU_ID. Lines that
            // already have a SKU_ID are never overwritten.
            if (!IsNeedConvert(shippingOrderEdit))
            {
                return;
            }
            // Owner and customer are checked only when conversion is needed, because the lookup
            // below matches on both.
            CheckRequired(shippingOrderEdit);
            var skuStores = GetCustomerSku(shippingOrderEdit);
            // Each blank SKU_ID takes the SKU of the first stored mapping with the same owner,
            // customer and customer SKU. When no mapping matches, it is set to null.
            shippingOrderEdit.ShippingOrderDetailList.Where(c => string.IsNullOrEmpty(c.SKU_ID)).ForEach(item =>
            {
                item.SKU_ID = skuStores.FirstOrDefault(c => c.OWNER_ID == shippingOrderEdit.OWNER_ID
                                                            && c.CUSTOMER_ID == shippingOrderEdit.CUSTOMER_ID
                                                            && c.CUSTOMER_SKU_ID == item.CUSTOMER_SKU_ID)?.SKU_ID;
            });
            // Lines still missing a SKU_ID after the lookup are reported together. For example,
            // unmatched customer SKUs A1 and B2 produce one exception listing "A1,B2". Lines with
            // neither value are not treated as errors.
            var errorData = shippingOrderEdit.ShippingOrderDetailList.Where(c => string.IsNullOrEmpty(c.SKU_ID) && !string.IsNullOrEmpty(c.CUSTOMER_SKU_ID));
            if(errorData.Any())
            {
                var notExistSkus= string.Join(",", errorData.Select(c => c.CUSTOMER_SKU_ID).ToList());
                throw new BusinessException(C.R("CUSTOMER_SKU_ID") + notExistSkus + C.R("不存在"));
            }
        }

        private bool IsNeedConvert(ShippingOrderEditDTO shippingOrderEdit)
        {
            // A null or empty detail list needs no conversion.
            if (shippingOrderEdit.ShippingOrderDetailList == null || shippingOrderEdit.ShippingOrderDetailList.Count==0)
            {
                return false;
            }
            if (!shippingOrderEdit.ShippingOrderDetailList.Any(c => string.IsNullOrEmpty(c.SKU_ID) && !string.IsNullOrEmpty(c.CUSTOMER_SKU_ID)))
            {
                return false;
            }
            return true;
        }

        private void CheckRequired(ShippingOrderEditDTO shippingOrderEdit)
        {
            if (string.IsNullOrEmpty(shippingOrderEdit.OWNER_ID))
            {
                throw new BusinessException(C.R("OWNER_ID") + C.R("不能为空"));
            }
            if (string.IsNullOrEmpty(shippingOrderEdit.CUSTOMER_ID))
            {
                throw new BusinessException(C.R("CUSTOMER_ID") + C.R("不能为空"));
            }
        }


        public List<SyncResult> ExecResult
        {
            get { return execResult; }
        }

        /// <summary>
        /// Stores the flag that decides whether values are converted during later processing in
        /// this service.
        /// </summary>
        public void SetIsConvertValue(bool isConvertValue)
        {
            _isConvertValue = isConvertValue;
        }

        /// <summary>
        /// 设置附加处理器
        /// </summary>
        /// <param name="additionalProcess"></param>
        public void SetAdditionalProcess(SCM.WMS7.Service.Common.Processor.IAdditionProcessor<string> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        /// <summary>
        /// Same as SaveJson, except the objects SaveJson2 produces are handed back through obj
        /// instead of being discarded.
        /// </summary>
        public string SaveJsonAndOutDetail(string operation, string objlistjson, SCM.RoleManage.DTO.WHConfigQueryDTO wh, out List<object> obj)
        {
            var resultString = SaveJson2(operation, objlistjson, wh, out obj);
            return resultString;
        }

        /// <summary>
        /// 供外呼调用
        /// </summary>
        /// <param name="operation">操作</param>
        /// <param name="objlistjson">数据</param>
        /// <param name="wh">WH</param>
        public string SaveJson(string operation, string objlistjson, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            List<object> obj;
            var resultString = SaveJson2(operation, objlistjson, wh, out obj);
            return resultString;
        }

        /// <summary>
        /// 入库通知单作废
        /// </summary>
        /// <param name="keyValuesjson">无值时externalid必须有值,</param>
        public void CancelReceipt(string keyValuesjson, SCM.RoleManage.DTO.WHConfigQueryDTO wh, string externalid = "")
        {
            // Receipt keys come from the JSON when it is given; the external number is used only
            // when the JSON is empty. When both are empty, an empty list is passed on.
            var objs = new List<object[]>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            var str = string.Empty;
            if (!string.IsNullOrEmpty(keyValuesjson))
            {
                //反序列化
                objs = keyValuesjson.DeserializeObject<List<object[]>>();
            }
            else if (!string.IsNullOrEmpty(externalid))
            {
                // Each id found for the external number is wrapped as a one-element key array, the
                // same shape the JSON is deserialized into.
                objs = _inboundInfoService.GetIdByExtID(unity, externalid).Select(s => new object[] { s }) .ToList();
            }
            str = _inboundInfoService.CancelReceipt(objs, unity, true);
            // A non-empty result from the cancel call is treated as an error message and raised as
            // a BusinessException.
            if (!string.IsNullOrEmpty(str))
                throw new BusinessException(str);
        }

        /// <summary>
        /// 入库通知单签收
        /// </summary>
        public void BatchReceiving(string id, string lineid, SCM.RoleManage.DTO.WHConfigQueryDTO wh, string externalid = "", List<string> userIds = null)
        {
            // Passes null as the last argument, so BatchReceivingMain runs without whatever that
            // extra input supplies.
            BatchReceivingMain(id, lineid, wh, externalid, userIds, null);
        }

        /// <summary>
        /// 自动上架
        /// </summary>
        /// <param name="ids">入库单号</param>
        /// <param name="lineids">外系统行号</param>
        /// <param name="wh">Wh</param>
        /// <param name="externalids">外系统入库单号</param>
        public void AutoPutaway(string ids, string lineids, SCM.RoleManage.DTO.WHConfigQueryDTO wh, string externalids = "")
        {
            List<SyncResult> r = new List<SyncResult>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            // Ids are looked up from external numbers only when no ids were given. With no match,
            // ids stays empty and is still passed on.
            if (string.IsNullOrEmpty(ids) && !string.IsNullOrEmpty(externalids))
            {
                var keyValues = _inboundInfoService.GetIdByExtID(unity, externalids).ToArray();
                if (keyValues.Length> 0)
                {
                    ids = string.Join(",", keyValues);
                }
            }
            r = _inboundInfoService.AutoPutaway(ids, lineids, wh);
            var str = string.Empty;
            // Any successful result suppresses the error. For example, results [N with "x", Y]
            // throw nothing. Only when there is no Y and at least one N is the first N's ERROR_MSG
            // thrown. An empty result list throws nothing either.
            if (r.FirstOrDefault(s => s.IS_OK == "Y") != null)
            {
                str = string.Empty;
            }
            else if (r.FirstOrDefault(s => s.IS_OK == "N") != null)
            {
                str = r.FirstOrDefault(s => s.IS_OK == "N").ERROR_MSG;
            }
            if (!string.IsNullOrEmpty(str))
                throw new BusinessException(str);
        }

       
        #endregion

    }
}
