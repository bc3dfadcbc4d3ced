/*
 * Confirms picking for chosen lines of a shipping order, and sends putaway or return-to-location
 * device tasks for a pallet. These are two separate flows that share the class's injected
 * container and repository. The shipping flow locks each requested line and checks the order. It
 * narrows the lines by optional item filters, spreads the requested quantity over open stock-up
 * rows and hands the row-to-quantity map to a stock-up confirmation service. The putaway flow
 * locks the pallet and skips work while an unfinished putaway device task exists. It then sends
 * either a return task or per-receipt putaway tasks, committing once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class SolnoRenExpandService : BaseService, IAppService
    {
        //附加出库指定发货操作
        /// <summary>
        /// 按明细行发货指定的库存
        /// </summary>
        public void ShippingPickAndShipping(string LocationCode, string shippingid, List<decimal?> shippingline, decimal? qty
            , string SpecificationId, string SpecificationName)
        {
            // Amount taken from the remaining requested quantity for the current stock-up row.
            decimal tmpqty;
            var executeProcess = "ShippingPickAndShipping";
            // Every lock taken for this operation lives inside this using block, which covers the
            // whole confirmation.
            using (var lockWorker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(executeProcess))
            {
                lockWorker.SetWhId(CommonMethod.GetWhGid(unity));
                foreach (var detailLineId in shippingline)
                {
                    // One Init and Lock pair is made per requested line id, each with the
                    // RetyThreeTimes condition.
                    lockWorker.Init(shippingid, detailLineId
                        , FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null);
                    lockWorker.Lock();
                }

                var shippingRelatedData = unity.Resolve<ShippingOrderRelatedData>();
                // The order id is registered before GetOrder and GetStockupDetails are read from
                // this object.
                shippingRelatedData.Register(shippingid);
                var shippingOrder = shippingRelatedData.GetOrder();

                // Throws unless the order exists, has stock-up status 20 or 30, and its order
                // status is not 60.
                CheckOrderStatus(shippingid, shippingOrder);
                var shippingOrderLineQueryable = repo.GetQueryableByQuery<shipping_order_detail>(x => x.SHIPPING_ORDER_ID == shippingid && shippingline.Contains(x.LINE_ID));

                // A null or empty filter is ignored, so with both filters empty every requested
                // line of the order stays in the query.
                if (!string.IsNullOrEmpty(SpecificationId))
                {
                    shippingOrderLineQueryable = shippingOrderLineQueryable.Where(x => x.SKU_ID == SpecificationId);
                }
                if (!string.IsNullOrEmpty(SpecificationName))
                {
                    shippingOrderLineQueryable = shippingOrderLineQueryable.Where(x => x.SKU_NAME == SpecificationName);
                }

                // Stops before any stock-up work when the item filters exclude all requested
                // lines.
                if (!shippingOrderLineQueryable.Any())
                {
                    throw new Exception("未匹配到明细,请检查物料ID或物料名称");
                }
                var lineIds = shippingOrderLineQueryable.OrderBy(x => x.LINE_ID).Select(x => x.LINE_ID).ToList();
                // Only stock-up rows with status 10 or 20 are kept. Where keeps the order of
                // GetStockupDetails, so the sorting of lineIds does not set the allocation order
                // below.
                var stockupDetails = shippingRelatedData.GetStockupDetails().Where(x => lineIds.Contains(x.ORDER_LINE_ID.Value)
                    && new[] { 10, 20 }.Contains(x.STOCKUP_STATUS_SC)).ToList();
                if (stockupDetails.IsEmpty())
                {
                    throw new Exception("未匹配到备货明细数据");
                }

                // The given code is looked up as a pallet. Its first stock row's LOC replaces LOC
                // on every stock-up row that points elsewhere, and the previous location is kept
                // in SSD_UDF3.
                if (LocationCode.IsNotNullOrEmpty())
                {
                    var invList = GetAndCheckLpn(LocationCode);
                    var nowInvLoc = invList.First().LOC;
                    foreach (var detail in stockupDetails.Where(x => x.LOC != nowInvLoc))
                    {
                        detail.SSD_UDF3 = detail.LOC;
                        detail.LOC = nowInvLoc;
                    }
                }

                // Keyed by the stock-up entity itself. The value is the amount to confirm for that
                // row.
                var stockupDetailsWithPickedQty = new Dictionary<shipping_stockup_detail, decimal>();


                foreach (var detail in stockupDetails)
                {

                    // A null qty compares false here, so the loop never breaks and every row takes
                    // its full open amount.
                    if (qty <= 0)
                        break;

                    // Example: qty 15 and GetDecReduce giving 10 and 8 for two rows. The first
                    // takes min(10,15)=10, leaving 5. The second takes min(8,5)=5, leaving 0, and
                    // a third row would hit the break.
                    tmpqty = qty.HasValue
                        ? Math.Min(CommonMethod.GetDecReduce(detail.STOCKUP_QTY, detail.PICKED_QTY), qty.Value)
                        : CommonMethod.GetDecReduce(detail.STOCKUP_QTY, detail.PICKED_QTY);
                    stockupDetailsWithPickedQty.Add(detail, tmpqty);
                    qty = qty - tmpqty;
                }

                var stockupConfirm = unity.Resolve<ShippingOrderStockupConfirmAppService>();
                var addProcess = unity.Resolve<ShippingByPicksAdditionalProcess>();
                // The extra picking process is attached before the confirm call so the
                // confirmation runs with it.
                stockupConfirm.SetAdditionalProcess(addProcess);

                // Confirmation receives only rows reached before qty ran out, each with its
                // computed amount.
                stockupConfirm.ManualStockupConfirm(shippingid, stockupDetailsWithPickedQty);
            }
        }


        /// <summary>
        /// 检查订单是否可执行操作
        /// </summary>
        private void CheckOrderStatus(string shippingOrderId, shipping_order shippingOrder)
        {
            // A missing order or a stock-up status other than 20 or 30 is rejected with one
            // message.
            if (shippingOrder == null || ! new List<int> { 20, 30 }.Contains(shippingOrder.STOCKUP_STATUS_SC))
            {
                throw new Exception("SHIPPING_ORDER_ID:" + shippingOrderId + "没有查询到符合条件的备货明细或者不是备货状态");
            }

            // Status 60 is rejected as an order whose shipping is already complete.
            if (shippingOrder.ORDER_STATUS_SC == 60)
            {
                throw new Exception("SHIPPING_ORDER_ID:" + shippingOrderId + "已经完成发货");
            }

        }

        /// <summary>
        /// 绑库位发送上架任务。
        /// </summary>
        public void PutawayByLpnBindLocOrSendLpnInBoundWcsTask(string lpnId, bool IsMustOKLoc = true)
        {
            LogEx.LogInfo("PutawayByLpnBindLocOrSendLpnInBoundWcsTask" + "开始执行WCS上架");

            var whCode = CommonMethod.GetWh(unity);
            // The lock is scoped to the pallet id under the GeneralLpnPutawayTask name.
            using (var lockWorker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("GeneralLpnPutawayTask", lpnId))
            {
                lockWorker.SetWhId(CommonMethod.GetWhGid(unity));
                lockWorker.Lock();

                // A pending putaway-tagged device task for this pallet makes the call return
                // silently, without error and without commit.
                if (GetUncompletedLpnPutawayWcsTask(lpnId).Count > 0)
                    return;

                LogEx.LogInfo("PutawayByLpnBindLocOrSendLpnInBoundWcsTask锁定LPN");

                var wh = CommonMethod.GetWh(unity);
                // The pallet's bound location is found through LOCATION_UDF9. It must exist and be
                // active ("Y"), and when IsMustOKLoc is true its status must be "OK".
                var loc = repo.Get<location>(n => n.LOCATION_UDF9 == lpnId, false);
                if (loc == null)
                    throw new BusinessException($"没有查询到该LPN[{lpnId}]绑定的货位");
                if (loc.IS_ACTIVE != "Y")
                    throw new BusinessException($"LPN[{lpnId}]绑定的货位[{loc.LOC}]未启用");
                if (IsMustOKLoc && loc.STATUS != "OK")
                    throw new BusinessException($"LPN[{lpnId}]绑定的货位[{loc.LOC}]状态不是正常状态");
                
                // Only receipt history rows not yet marked "Y" in RDH_UDF9 are candidates. The
                // loop below sets that mark, so a row is put away once.
                var histories = repo.GetByQuery<receipt_detail_history>(x => x.LPN_ID == lpnId && x.RDH_UDF9 != "Y");
                var cacheReceiptRelatedData = unity.Resolve<CacheReceiptRelatedData>();
                var receiptIds = histories.Select(n => n.RECEIPT_ID).Distinct().ToList();
                var orderStatus = new[] { ReceiptStatus.PartReceived, ReceiptStatus.Received };

                // Example: history from receipts A, B and C where only A and B are PartReceived or
                // Received. receiptIds becomes [A,B] and C's rows are dropped.
                var receipts = repo.GetByQuery<receipt>(x => receiptIds.Contains(x.RECEIPT_ID) && orderStatus.Contains(x.RECEIPT_STATUS_SC));
                if (receipts.Count != receiptIds.Count)
                {
                    receiptIds = receipts.Select(n => n.RECEIPT_ID).ToList();
                    histories = histories.Where(n => receiptIds.Contains(n.RECEIPT_ID)).ToList();
                }

                if (histories.Count > 0)
                {
                    //判断当前是否存在手工上架的
                    var guids = histories.Select(n => n.GUID).ToList();
                    // Existing putaway details made from these history rows decide what remains.
                    // Any New or Processing detail aborts the call, and rows with finished details
                    // are removed so they are not put away twice.
                    var details = repo.GetByQuery<putaway_detail>(n => receiptIds.Contains(n.RECEIPT_ID) && guids.Contains(n.FROM_GUID));
                    if (details.Any(n => n.PT_STATUS_SC.IsIn(PutawayStatus.New, PutawayStatus.Processing)))
                        throw new BusinessException($"LPN[{lpnId}]存在正在手工上架任务");

                    //取已经执行完成的
                    var completeGuids = details.Where(n => n.PT_STATUS_SC.IsNotIn(PutawayStatus.New, PutawayStatus.Processing)).Select(n => n.FROM_GUID).Distinct().ToList();
                    if (completeGuids.Count > 0)
                    {
                        histories.RemoveAll(n => completeGuids.Contains(n.GUID));
                    }
                }


                var unitofWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                // Commits on the shared unit of work are prohibited while details and tasks are
                // built. They are re-enabled and committed once after the loop, so an exception
                // inside the loop leaves before Commit.
                unitofWork.ProhibitCommit();

                LogEx.LogInfo("PutawayByLpnBindLocOrSendLpnInBoundWcsTask" + $"组织收货明细执行上架任务，收货明细：{histories.Any()}");

                wh = CommonMethod.GetWh(unity);
                if (histories.Count == 0)
                {
                    // With no history left, the pallet only gets a return task to its own bound
                    // location.
                    SendLpnReturnLocWcsTask(lpnId, loc.LOC);
                }
                else
                {
                    var putaway = unity.Resolve<PutawayProcessor>();
                    // The processor works on the same unit of work, so its changes fall under the
                    // single commit below.
                    putaway.SetNewUnitofWork(unitofWork);

                    var receiptGroup = histories.GroupBy(n => n.RECEIPT_ID);
                    LogEx.LogInfo($"PutawayByLpnBindLocOrSendLpnInBoundWcsTask" + "循环入库单组织上架明细和上架任务明细");
                    wh = CommonMethod.GetWh(unity);
                    foreach (var r in receiptGroup)
                    {
                        string receiptId = r.Key;
                        var rdhList = r.ToList();

                        //查询关联数据
                        var receipt = receipts.FirstOrDefault(n => n.RECEIPT_ID == receiptId);
                        // The receipt cache is registered and filled before SetProcessData and
                        // CreatePutawayNew run for this receipt.
                        cacheReceiptRelatedData.Register(receiptId);
                        cacheReceiptRelatedData.SetData(receipt);

                        //初始化处理上架明细工具
                        putaway.SetProcessData(receiptId);

                        //生成历史明细+上架明细
                        List<putaway_detail> puts = putaway.CreatePutawayNew(rdhList);
                        // An empty result is treated as a manual-putaway conflict and throws,
                        // dropping every receipt's work because Commit is never reached.
                        if (puts.Count == 0)
                            throw new BusinessException($"LPN[{lpnId}]存在正在手工上架任务");


                        //创建上架任务
                        List<putaway_task_detail> tasks = new List<putaway_task_detail>();
                        foreach (var pd in puts)
                        {
                            // Every putaway detail gets its tasks aimed at the pallet's bound
                            // location.
                            tasks.AddRange(putaway.CreateTask(pd, loc.LOC, false));
                        }


                        foreach (var rdh in r)
                        {
                            // Marks this receipt's history rows as handled, so later calls exclude
                            // them from the query above.
                            rdh.RDH_UDF9 = "Y";
                        }

                        // Each receipt gets its own device task send, carrying that receipt and
                        // its tasks.
                        SendPutawayWcsTask(receipt, tasks);

                    }
                }

                unitofWork.ResetCommit();
                unitofWork.Commit();

                // The event log is sent asynchronously through a fresh warehouse-aware context
                // after the commit.
                new TaskContextWithWh(unity).RunAsync(unity =>
                {
                    unity.Resolve<MessageTool>().SendEventLog(unity);
                });

            }
        }

        /// <summary>The stock rows of the scanned pallet; throws when the pallet holds no stock (the caller reads the first row's location).</summary>
        private List<vinventory> GetAndCheckLpn(string lpnId)
        {
            var invs = repo.GetByQuery<vinventory>(n => n.LPN_ID == lpnId, true);
            if (invs.Count == 0)
            {
                throw new Exception("托盘[" + lpnId + "]没有库存");
            }
            return invs;
        }

        private List<device_interactive_task_detail> GetUncompletedLpnPutawayWcsTask(string lpnId)
        {
            var completedStatus = new[]
            {
                Common.DeviceInteractiveTask.SendTask.ExecuteStatus.Succeed.Ordinal(),
                Common.DeviceInteractiveTask.SendTask.ExecuteStatus.Failed.Ordinal()
            };
            // First collects the ids of device tasks whose status is neither Succeed nor Failed,
            // then their details for this pallet. Both send methods below set UDF2 to "上架", so
            // either kind of pending task blocks a new putaway.
            var taskIds = repo.GetQueryableByQuery<device_interactive_task>(n => !completedStatus.Contains(n.EXECUTE_STATUS))
                .Select(n => n.DEVICE_INTERACTIVE_TASK_ID).ToList();
            return repo.GetByQuery<device_interactive_task_detail>(
                x => taskIds.Contains(x.DEVICE_INTERACTIVE_TASK_ID)
                     && x.LPN_ID == lpnId
                     && x.DITD_UDF2 == "上架");
        }

        /// <summary>
        /// 发送上架任务
        /// </summary>
        public void SendPutawayWcsTask(receipt receipt, List<putaway_task_detail> tasks)
        {
            LogEx.LogInfo("PutawayByLpnBindLocOrSendLpnInBoundWcsTask-SendPutawayWcsTask发送WCS任务1");

            var whCode = CommonMethod.GetWh(unity);
            // Used to put the receipt type's display name into the task detail's UDF1.
            var receiptType = new SysCodeSetting(SysCodeSetting.RECEIPT_TYPE, unity);

            var taskClient = unity.Resolve<DeviceInteractiveTaskBase>(Module.Inbound.ToString());

            LogEx.LogInfo("PutawayByLpnBindLocOrSendLpnInBoundWcsTask-SendPutawayWcsTask发送WCS任务2");
            whCode = CommonMethod.GetWh(unity);
            // Options are registered under "Putaway" before SendTask is called with the same key.
            taskClient.RegisterTaskInfo("Putaway", new DeviceInteractiveTaskOptions()
            {
                DetailUdf = new UDFSettingDTO() { UDF1 = receiptType.GetDetailName(receipt.RECEIPT_TYPE_SC), UDF2 = "上架" }
                ,
                IsMatchTaskId = true
            });
            taskClient.SendTask("Putaway", receipt, tasks);

            LogEx.LogInfo("PutawayByLpnBindLocOrSendLpnInBoundWcsTask-SendPutawayWcsTask发送结束");

            whCode = CommonMethod.GetWh(unity);
        }

        /// <summary>
        /// 发送LPN回库任务
        /// </summary>
        public void SendLpnReturnLocWcsTask(string lpnId, string loc)
        {
            LogEx.LogInfo("PutawayByLpnBindLocOrSendLpnInBoundWcsTask-SendLpnReturnLocWcsTask发送WCS任务1");

            var whCode = CommonMethod.GetWh(unity);
            // The return task uses the CommonSql module client rather than the inbound one used
            // for putaway.
            var taskClient = unity.Resolve<DeviceInteractiveTaskBase>(Module.CommonSql.ToString());

            LogEx.LogInfo("PutawayByLpnBindLocOrSendLpnInBoundWcsTask-SendLpnReturnLocWcsTask发送WCS任务2");
            whCode = CommonMethod.GetWh(unity);
            var operate = LpnDeviceInteractiveTask.Operate.ReturnLoc.ToString();
            taskClient.RegisterTaskInfo(operate, new DeviceInteractiveTaskOptions()
            {
                DetailUdf = new UDFSettingDTO() { UDF1 = "回库", UDF2 = "上架" }
                ,
                IsMatchTaskId = true
            });
            // An empty header and one detail moving the pallet from its location to that same
            // location.
            taskClient.SendTask(operate, new DeviceLpnTaskDTO(), new List<DeviceLpnTaskDetailDTO>() {
                        new DeviceLpnTaskDetailDTO() { LOC = loc, TO_LOC = loc, LPN_ID = lpnId }
                    });

            LogEx.LogInfo("PutawayByLpnBindLocOrSendLpnInBoundWcsTask-SendLpnReturnLocWcsTask发送WCS任务结束");
            whCode = CommonMethod.GetWh(unity);
        }
    }
}
