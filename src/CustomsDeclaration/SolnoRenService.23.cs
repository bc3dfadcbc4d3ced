/*
 * Confirms picking of stocked-up goods for one SKU onto a target pallet across one or more
 * shipping orders, sends outbound device pick tasks, and holds the parameters used to load
 * receipts for cancellation. StockupPickByLpn uses SearchStockupDetail to find open stock-up
 * lines, checks the orders, spreads the picked quantity over those lines by produce date, then
 * runs allocation and picking per order under locks and a database transaction.
 * SendStockupPickMessage works on its own and swallows its errors. The receipt-cancel setters fill
 * instance fields that SetReceipts reads, so they must be called before it.
 */
namespace SCM.WMS7.Service.CustomsDeclaration
{
    using Autofac;
    using Dapper;
    using Microsoft.EntityFrameworkCore.Storage;
    using Microsoft.Extensions.DependencyInjection;
    using Nest;
    using Panda.DynamicWebApi.Attributes;
    using Quantum.Applications.Common.Processor.Maps;
    using Quantum.Framework;
    using Quantum.FrameWorkCore;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EntityFramework.Infrastructure;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.Contract.Log.DTO;
    using SCM.Contract.WMS7.Enums.Send;
    using SCM.Contract.WMS7.IService;
    using SCM.Contract.WMS7.Requests;
    using SCM.Contract.WMS7.Responses;
    using SCM.RoleManage.DTO;
    using SCM.WMS7.DTO;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.DTO.View;
    using SCM.WMS7.DTO.WeChat;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.Common.EFEx;
    using SCM.WMS7.Service.Common.Processor;
    using SCM.WMS7.Service.Common.Processor.ImportReceiptLineNoDateProcess;
    using SCM.WMS7.Service.Common.Processor.Serial;
    using SCM.WMS7.Service.Common.Processor.SerialNumberConsumeProcessor;
    using SCM.WMS7.Service.Common.Processor.StockTake;
    using SCM.WMS7.Service.Common.Redis;
    using SCM.WMS7.Service.Msg;
    using SCM.WMS7.Service.Redis;
    using SCM.WMS7.Service.Reports;
    using SCM.WMS7.Service.Tools;
    using SCM.WMS7.Service.Tools.ImportDataTool;
    using SCM.WMS7.Service.Tools.SodBODUpdate;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;

    public partial class SolnoRenService : Quantum.FrameWorkCore.BaseClass.Service.BaseService
    {
        /// <summary>
        /// The open stock-up lines (not closed or fully stocked up, quantity left) of the orders for the
        /// stock detail's SKU, at its location and on lpnId when those are given.
        /// </summary>
        private List<shipping_stockup_detail> SearchStockupDetail(List<string> shippingOrderIds, ShippingStockupDetailDTO stockDetail, string lpnId)
        {
            // Copied into locals so the query expression captures plain strings rather than the
            // DTO.
            var skuId = stockDetail.SKU_ID;
            var loc = stockDetail.LOC;
            // A null STOCKUP_QTY or PICKED_QTY makes the open quantity count as 0, so such lines
            // are dropped; an empty loc or lpnId disables that filter rather than matching empty
            // values.
            return repo.GetQueryableByQuery<shipping_stockup_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)
                && n.STOCKUP_STATUS_SC != SCM.WMS7.DTO.Enum.OrderStockupStatus.Closed && n.STOCKUP_STATUS_SC != SCM.WMS7.DTO.Enum.OrderStockupStatus.Stockup
                && (n.STOCKUP_QTY - n.PICKED_QTY ?? 0) > 0 && n.SKU_ID == skuId
                && (string.IsNullOrEmpty(loc) || n.LOC == loc)
                && (string.IsNullOrEmpty(lpnId) || n.LPN_ID == lpnId)).ToList();
        }

        public string StockupPickByLpn(List<string> shippingOrderIds
            , bool isSkuStrictControl
            , ShippingStockupDetailDTO stockDetail
            , DateTime produceDate
            , decimal pickedQty
            , List<string> serials
            , string lpnNo
            , string lpnId
            , bool IsCreatedShippingContainer = true)
        {
            // Both checks run before any query, so bad input fails without touching the database.
            if (string.IsNullOrEmpty(lpnNo))
            {
                throw new BusinessException(C.R("目标托盘不能为空"));
            }
            if (pickedQty <= 0)
            {
                throw new BusinessException(C.R("拣货量必须大于0"));
            }
            var shippingNo = string.Empty;
            // The order list is narrowed to orders that actually have open stock-up lines, so
            // orders passed in but without matching lines are ignored from here on.
            var stockups = SearchStockupDetail(shippingOrderIds, stockDetail, lpnId);
            CheckHasStockups(string.Join(",", shippingOrderIds), stockups);
            shippingOrderIds = stockups.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            // The count comparison works because shippingOrderIds was made distinct just above;
            // any id missing from the view is listed in the error.
            var shippingOrders = repo.GetByQuery<v_shipping_list>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), true, false);
            if (shippingOrders.Count != shippingOrderIds.Count)
            {
                throw new BusinessException(string.Format(C.R("订单{0}不存在"), string.Join(",", shippingOrderIds.Except(shippingOrders.Select(n => n.SHIPPING_ORDER_ID)))));
            }

            //2022.3.25 物流要求，出库单如果存在取消申请，那么拣货时需要系统拦截掉
            var cancelIsOrders = shippingOrders.Where(o => o.IS_CANCEL == "Y").ToList();
            // Any order flagged IS_CANCEL = "Y" blocks the whole pick, not only that order.
            if (cancelIsOrders.Any())
            {
                var cancelOrderId = "";

                foreach (var item in cancelIsOrders)
                {
                    cancelOrderId = cancelOrderId + item.SHIPPING_ORDER_ID + ",";
                }
                throw new BusinessException(string.Format(C.R("出库单{0}含有订单取消申请,不允许确认拣货"), cancelOrderId));
            }
            // All orders must share one owner, because the owner and SKU rule are later taken from
            // the first stock-up line only.
            if (shippingOrders.Select(n => n.OWNER_ID).Distinct().ToList().Count > 1)
            {
                throw new BusinessException(C.R($"多单合并拣货必须是相同货主"));
            }

            var customerId = string.Empty;
            // A customer is needed only when a shipping container is created, since it is passed
            // to AttachedPacking; otherwise customerId stays empty.
            if (IsCreatedShippingContainer)
            {
                if (shippingOrders.Any(n => string.IsNullOrEmpty(n.CUSTOMER_ID)))
                {
                    var enoughShippingIds = shippingOrders.Where(n => string.IsNullOrEmpty(n.CUSTOMER_ID)).Select(n => n.SHIPPING_ORDER_ID).ToList();
                    throw new BusinessException(string.Format(C.R("订单{0}客户信息未维护"), string.Join(",", enoughShippingIds)));
                }
                var customerIds = shippingOrders.Select(n => n.CUSTOMER_ID).Distinct().ToList();
                if (customerIds.Count > 1)
                {
                    throw new BusinessException(C.R("多单合并拣货时，要求勾选的出库订单中客户需一致"));
                }
                customerId = customerIds.First();
            }

            // Compares against the total open quantity of all matched lines, whatever their
            // produce date.
            if (stockups.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY) < pickedQty)
            {
                throw new BusinessException(string.Format(C.R("拣货量[{0}]大于备货量[{1}]"), pickedQty, stockups.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY)));
            }
            // Under strict control the scanned date must match the stock detail's date; a null
            // PRODUCE_DATE on the detail never equals produceDate, so strict control then always
            // rejects.
            if (produceDate != stockDetail.PRODUCE_DATE && isSkuStrictControl)
            {
                throw new BusinessException(string.Format(C.R("货品备货规则使用了严格管控,生产日期[{0}]必须和备货的生产日期[{1}]一致"), produceDate.ToDate("-"), stockDetail.PRODUCE_DATE.GetValueOrDefault().ToDate("-")));
            }
            var stockupDetails = new List<ShippingWaveStockupDTO>();
            var remainingQty = pickedQty;
            // 需要超拣:优先找生产日期相同的，剩余的再找没有生产日期的
            var pdStockups = stockups.Where(o => o.PRODUCE_DATE == produceDate).ToList();
            // The return value is taken as the quantity still unassigned. Example: picking 10
            // where same-date lines hold 6 open leaves 4.
            remainingQty = GenerateStockupPickDetails(produceDate, lpnId, lpnNo, pdStockups, stockupDetails, remainingQty);
            // With strict control, quantity left after the same-date lines is an error, so other
            // dates are never used.
            if (remainingQty > 0 && isSkuStrictControl)
            {
                throw new BusinessException(string.Format(C.R("拣货量[{0}]大于生产日期[{2}]的备货量[{1}]"), pickedQty, stockups.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY), produceDate.ToDate("-")));
            }
            // Without strict control the remainder goes to lines with other dates, those dated
            // like the stock detail moved to the front. Example: 4 left, detail-dated lines hold
            // 3, another date 5, so 3 then 1 are taken.
            if (remainingQty > 0 && !isSkuStrictControl)
            {
                pdStockups = stockups.Where(o => o.PRODUCE_DATE != produceDate).ToList(); //剩下的按备货排序
                var inputStockups = pdStockups.Where(o => o.PRODUCE_DATE == stockDetail.PRODUCE_DATE ).ToArray();// 如果备货到了手输的生产日期，优先选手输的生产日期
                if (inputStockups.Any()){
                    pdStockups.RemoveAll(inputStockups);
                    pdStockups.InsertRange(0,inputStockups);
                }
                remainingQty = GenerateStockupPickDetails(produceDate, lpnId, lpnNo, pdStockups, stockupDetails, remainingQty);
            }
            var ownerInfoCache = this.unity.Resolve<CacheOwnerInfo>();
            var stockup = stockups.First();
            var ownerId = stockup.OWNER_ID;
            // SKU_GROUP4 equal to "是" on the owner's SKU rule makes the pick processor set UDF1 on
            // the picks below.
            var isForPickHeadPieces = ownerInfoCache.GetSkuRule(ownerId, stockup.SKU_ID)?.SKU_GROUP4 == "是";
            // Each order is processed in its own lock and transaction, so a failure rolls back
            // only the current order; orders handled in earlier iterations stay committed.
            foreach (var orderId in shippingOrderIds)
            {
                // The order-level Pick lock is taken before the pallet lock, giving a fixed lock
                // order for every order in the loop.
                using (var quantumLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(nameof(OperationCode.Pick), orderId))
                {
                    quantumLock.SetWhId(CommonMethod.GetWhGid(unity));
                    quantumLock.Lock();
                    // 加锁,防止同一个托号多单合并拣货时,重复创建托号
                    using (var lpnLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(nameof(OperationCode.ShippingContainerCreate), lpnNo, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                    {
                        lpnLock.SetWhId(CommonMethod.GetWhGid(unity));
                        lpnLock.Lock();
                        // The registered cache is shared by the allocation and pick processors so
                        // both read the same order data.
                        var cache = this.unity.Resolve<CacheShippingOrderRelatedData>();
                        cache.Register(orderId);
                        var stockupProcessor = this.unity.Resolve<StockupProcessor>();
                        var allocateProcessor = this.unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor>();
                        var pickProcessor = this.unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor>();
                        allocateProcessor.SetRelatedData(cache);
                        // Allocation skips its Pick step here; picking is done separately by
                        // pickProcessor after allocation.
                        allocateProcessor.SkipStep = OrderOptionStep.Pick;
                        allocateProcessor.IsUsedNewUpdateOrder = true;//指定使用新订单优化
                        pickProcessor.SetRelatedData(cache);
                        pickProcessor.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true, PickUdfSetting = isForPickHeadPieces ? new UDFSettingDTO { UDF1 = "未灌程序" } : null, });
                        //防止调用allocate方法时被跳出
                        pickProcessor.SkipStep = OrderOptionStep.Pick;
                        // Lets the pick processor run regardless of the order's current status.
                        pickProcessor.SetIsProcessIgnoreStatus(true);
                        pickProcessor.IsUsedNewUpdateOrder = true;//指定使用新订单优化
                        var detailQueries = new List<ShippingPickDetailQueryDTO>();
                        // Pick-detail queries are built from all of stockupDetails, one group per
                        // order line, with the stockup processor pointed at the current order and
                        // line each time.
                        var groups = stockupDetails.GroupBy(n => n.ORDER_LINE_ID);
                        foreach (var group in groups)
                        {
                            var orderLineId = group.Key;
                            stockupProcessor.SetProcessData(orderId, (decimal)orderLineId);
                            detailQueries.AddRange(stockupProcessor.GeneratePickDetail(group.ToList(), true, true));
                        }
                        // The transaction begins only after the pick-detail queries are built, so
                        // that preparation runs outside it.
                        var transaction = unitofWork.DataContext.Database.BeginTransaction();
                        try
                        {
                            allocateProcessor.SetProcessData(detailQueries);
                            allocateProcessor.Exceute(orderId);
                            pickProcessor.SetStockups(stockupDetails);
                            pickProcessor.SetProcessData(allocateProcessor.PickDetails);
                            pickProcessor.Exceute(orderId);
                            if (IsCreatedShippingContainer)
                            {
                                //关联箱
                                shippingNo = AttachedPacking(customerId, lpnNo, orderId, pickProcessor.PickDetails);
                            }
                            if (serials != null && serials.Count > 0)
                            {
                                var serialService = this.unity.Resolve<ShippingSerialService>();
                                serialService.SetProcessData(orderId, stockup.OWNER_ID, stockDetail.SKU_ID);
                                serialService.ScanSerial(serials);
                            }
                            // The unit of work is committed first, then the transaction, so both
                            // sets of changes become final together.
                            unitofWork.Commit();
                            transaction.Commit();
                        }
                        catch (Exception e)
                        {
                            // A failing rollback is only logged at debug level so it does not hide
                            // the original exception, which is logged and rethrown.
                            try
                            {
                                transaction.Rollback();
                            }
                            catch (Exception ex)
                            {
                                Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex.Message);
                            }
                            e.LogError();
                            throw;
                        }
                        finally
                        {
                            // Disposal in finally ends the transaction on both success and failure
                            // paths.
                            transaction?.Dispose();
                        }
                    }
                }
            }
            // Holds the container number from the last order's AttachedPacking call, or an empty
            // string when no container was created.
            return shippingNo;
        }

        /// <summary>
        /// 拣货下发任务至设备
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="outboundLoc"></param>
        public void SendStockupPickMessage(string shippingOrderId, string outboundLoc)
        {
            // Every error is logged and swallowed, so callers never see a failure from sending
            // device tasks.
            try
            {
                // This local unit of work hides the class-level one for the rest of the method.
                var unitofWork = unity.Resolve<UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext>>();
                // Only New OutBound device tasks of this order are sent; details are further
                // limited to the same order.
                var taskList = repo.GetByQuery<device_interactive_task>(o => o.MODULE == "OutBound" && o.ORDER_ID == shippingOrderId && o.EXECUTE_STATUS == CommonStatus.New).ToList();
                var taskIds = taskList.Select(o => o.DEVICE_INTERACTIVE_TASK_ID).ToList();
                var taskDetailList = repo.GetByQuery<device_interactive_task_detail>(o => taskIds.Contains(o.DEVICE_INTERACTIVE_TASK_ID) && o.ORDER_ID == shippingOrderId).ToList();
                // With no task details nothing is updated or sent, even if tasks exist.
                if (taskDetailList.Count > 0)
                {
                    // Every detail's destination is set to the given outbound location before
                    // messages are built.
                    taskDetailList.ForEach(o => o.TO_LOC = outboundLoc);
                    #region 发送消息
                    var locIdList = taskDetailList.Select(o => o.LOC).Distinct().ToList();
                    var zoneIdList = repo.GetByQuery<location>(o => locIdList.Contains(o.LOC)).Select(o => o.ZONE_ID).Distinct().ToList();
                    var equipments = new List<equipment_management>();
                    foreach (var item in zoneIdList)
                    {
                        // Equipment matches when its EXECUTION_STORAGE_AREA text contains the zone
                        // id as a substring; equipment serving several zones can be added more
                        // than once.
                        var findlist = repo.GetByQuery<equipment_management>(o => o.EXECUTION_STORAGE_AREA.IndexOf(item) >= 0);
                        equipments.AddRange(findlist);
                    }
                    var userSession = Utility.GetLoginUser();
                    var userSessionID = Utility.GetUserSessionID();
                    var whConfigInfo = CommonMethod.GetWh(unity);
                    var messageTool = unity.Resolve<MessageTool>();
                    foreach (var item in taskList)
                    {
                        // A task's device is the first equipment whose code equals the task's
                        // DEVICE_TYPE; tasks with no match or no request address get no event log.
                        var requestAddress = equipments.FirstOrDefault(o => o.EQUIPMENT_CODE == item.DEVICE_TYPE)?.DEVICE_REQUEST_ADDRESS;
                        if (!string.IsNullOrEmpty(requestAddress))
                        {
                            // The request address is stored without its http or https prefix in
                            // LOT_ATTR01 alongside the warehouse and task id.
                            messageTool.SaveUdfPostEventLog("中联-备拣货下发任务", new ShippingStockupDetailEditDTO() { LOT_ATTR01 = requestAddress?.Replace("https://", "").Replace("http://", ""), WH_ID = whConfigInfo.WH_GID, DEVICE_INTERACTIVE_TASK_ID = item.DEVICE_INTERACTIVE_TASK_ID });
                        }
                    }
                    // Commit happens before the background send, so the saved event logs exist
                    // when SendEventLog runs on its own task.
                    unitofWork.Commit();
                    new TaskContextWithWh(unity).RunAsync((taskUnity) =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    });
                    #endregion 发送消息
                }
            }
            catch (Exception ex)
            {
                ex.LogError();
            }
        }
        /// <summary>
        /// Must be called before SetReceipts, which reads _isExtId; the field names chosen here
        /// switch between external and internal line and receipt ids.
        /// </summary>
        public void SetCommonCancelReceiptParam(bool isExtId, bool isCancelReceipted, string cancelUse, string cancelReason)
        {
            _isExtId = isExtId;
            _isCancelReceipted = isCancelReceipted;
            _cancelUse = cancelUse;
            _cancelReason = cancelReason;

            lineIdFieldName = _isExtId ? C.R("EXTERNAL_LINE_ID") : C.R("LINE_ID");
            receiptIdFieldName = _isExtId ? C.R("EXTERNAL_RECEIPT_ID") : C.R("RECEIPT_ID");
        }
        /// <summary>
        /// The list set here is what SetReceipts matches receipts against.
        /// </summary>
        public void SetWholeCancelReceiptParam(List<string> receiptIds)
        {
            _receiptIds = receiptIds;
        }
        private void SetReceipts()
        {
            // External ids are matched through a query on EXTERNAL_RECEIPT_ID; internal ids are
            // loaded by RECEIPT_ID key.
            if (_isExtId)
            {
                receipts = repo.GetByQuery<receipt>(n => _receiptIds.Contains(n.EXTERNAL_RECEIPT_ID));
            }
            else
            {
                receipts = repo.GetByIDs<receipt>(n => n.RECEIPT_ID, _receiptIds);
            }
        }
    }
}
