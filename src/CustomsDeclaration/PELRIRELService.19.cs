/*
 * Builds painting-line device tasks from rough-blank pick details, receives and puts away a whole
 * receipt in one call, and closes open shipping order lines. RoughcastOutbound reads picks with
 * status 10 and PICK_UDF2 "Y" and groups them by pallet, owner and location. It skips pallets that
 * already have tasks in the given statuses, then sends and commits one device task per group.
 * OneKeyReceivingPutaway holds a receipt lock and runs receiving, putaway creation and putaway
 * confirmation in one read-committed transaction. CloseShippingOrderDetail checks order type and
 * line status, widens the set through SOD_UDF27, closes lines per order and commits once.
 */
using FunctionStatusProxyService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.DTO.CustomsDeclaration.PELRIREL;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.OutBound;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.ExceptionEx;
using Microsoft.Extensions.Logging;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using Quantum.Applications;
using SCM.WMS7.DTO.Other;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Enum;
#pragma warning disable IDE1006
namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 接口实现
    /// </summary>
    public partial class PELRIRELService : BaseService, ICYTJFService, IAppService, ICustomizedAllocateStrategy
    {
        #region 粗胚生成喷涂任务
        /// <summary>
        /// 粗胚生成喷涂任务
        /// </summary>
        /// <param name="exeStatus"></param>
        public void RoughcastOutbound(string exeStatus)
        {
            // Fixed priority, written into the shared options that are registered for every group
            // in this run.
            int priority = 1;

            var so = _unity.Resolve<DeviceInteractiveTaskBase>(Module.WMSOUT.ToString());
            var apiInfo = new DeviceInteractiveTaskRequestDTO();
            apiInfo.Operation = "RoughcastOutBound";
            apiInfo.Options = new DeviceInteractiveTaskOptions();
            apiInfo.Options.Priority = priority;
            apiInfo.Options.Udf = new UDFSettingDTO();
            var pds = _repo.GetQueryableByQuery<shipping_pick_detail>(p => p.ORDER_STATUS_SC == 10 && p.PICK_UDF2 == "Y", false).ToList();//查询符合要求的拣配单

            if (pds == null || pds.Count == 0)
            {
                LogEx.LogInfo("没有待生成任务的数据!");
                return;
            }

            var locIDs = pds.Select(d => d.LOC).ToList();
            var locs = _repo.GetByQuery<location>(p => locIDs.Contains(p.LOC), true, false);
            var lpns = pds.Select(d => d.LPN_ID).Distinct().ToList();
            // exeStatus is a comma-separated list of integers, so "10,,20" gives [10, 20]. A
            // non-numeric entry throws FormatException here, before any task is created.
            var statusArr = exeStatus.Split(",", System.StringSplitOptions.RemoveEmptyEntries).Select(d => int.Parse(d)).ToList();
            // Loaded once before the loop, so tasks sent for earlier groups in this run are not
            // part of this list.
            var tasks = _repo.GetQueryableByQuery<device_interactive_task_detail>(p => lpns.Contains(p.LPN_ID) && statusArr.Contains(p.EXECUTE_STATUS), false).ToList();//查询托盘是否存在未执行的任务

            // The key includes owner and location, so one pallet split over two locations forms
            // two groups. Each group gets its own task, because the check below only sees tasks
            // loaded above.
            var grs = pds.GroupBy(d => new { d.LPN_ID, d.OWNER_ID, d.LOC });//按照托盘分组
            foreach (var gr in grs)
            {
                var dtos = new List<device_interactive_task_detail>();
                try
                {
                    // A pallet with any detail in the given execute statuses is skipped entirely
                    // and logged.
                    var lpnTask = tasks?.Where(p => p.LPN_ID == gr.Key.LPN_ID);
                    if (lpnTask != null && lpnTask.Count() > 0)
                    {
                        LogEx.LogInfo("托盘" + gr.Key.LPN_ID + "存在未完成的任务!");
                        continue;
                    }
                    // Header order id joins the distinct orders in the group, e.g. picks from SO1,
                    // SO1 and SO2 give "SO1,SO2".
                    var deviceTask = new device_interactive_task
                    {
                        EXECUTE_STATUS = 10,
                        ORDER_ID = string.Join(",", gr.Select(d => d.SHIPPING_ORDER_ID).Distinct())//订单号
                    };

                    gr.ToList().ForEach(d =>
                    {
                        var dtl = new device_interactive_task_detail();
                        dtl.OWNER_ID = d.OWNER_ID;
                        dtl.SKU_ID = d.SKU_ID;
                        dtl.SKU_NAME = d.SKU_NAME;
                        dtl.LOC = d.LOC;
                        dtl.TO_LOC = d.TO_LOC;
                        dtl.LPN_ID = d.LPN_ID;
                        dtl.CASE_ID = d.CASE_ID;
                        dtl.TO_CASE_ID = d.TO_CASE_ID;
                        // A null ALLOCATED_QTY throws here. The catch below logs it and moves on
                        // to the next group.
                        dtl.TASK_QTY = d.ALLOCATED_QTY.Value;
                        dtl.ORDER_ID = d.SHIPPING_ORDER_ID;
                        dtl.ORDER_LINE_ID = d.ORDER_LINE_ID;
                        dtos.Add(dtl);
                    });


                    // The same resolved task object serves every group, so each pass rebinds to
                    // the group's location and re-registers before SendTask.
                    so.BindingEquipment(gr.Key.LOC);
                    so.RegisterTaskInfo(apiInfo.Operation, apiInfo.Options);//注册任务信息

                    so.SendTask<device_interactive_task, List<device_interactive_task_detail>>(apiInfo.Operation, deviceTask, dtos);//生成任务
                    // Committing per group keeps earlier pallets' tasks when a later one fails.
                    // The Reset in the catch discards only the failed group's pending changes.
                    UnitOfWorkWrap.Commit();
                    LogEx.LogInfo("托盘" + gr.Key.LPN_ID + "生成成功，任务号：【" + so.DeviceInteractiveTaskId + "】");
                }
                catch (Exception ex)
                {
                    LogEx.LogInfo("托盘" + gr.Key.LPN_ID + "生成失败，错误原因：【" + ex.JsonSerializer(false) + "】");
                    UnitOfWorkWrap.Reset();
                }
            }
        }
        #endregion

        #region 一键收货上架
        /// <summary>
        /// 一键收货上架
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="actualPutawayLoc"></param>
        /// <param name="receiveLoc"></param>
        public void OneKeyReceivingPutaway(string receiptId, string receiveLoc, string actualPutawayLoc)
        {
            // The lock is keyed on "Receiving" plus the receipt id. The warehouse id must be set
            // before Lock is called.
            using (var _lockManager = QuantumLockManagerProxy.GetQuantumLockManager(
                        "Receiving",
                        receiptId,
                        lockCondition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                _lockManager.SetWhId(_unity.GetWhGid());
                _lockManager.Lock();
                // Receiving and putaway share this transaction, so a failure in either rolls back
                // both.
                var transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                var putawayProcessor = _unity.Resolve<PutawayProcessor>();
                var receivingProcessor = _unity.Resolve<ReceivingProcessor>();
                try
                {
                    // Builds receipt histories for every line that still has quantity to receive,
                    // all targeting receiveLoc.
                    var historys = GenerateHistorys(receiptId, receiveLoc, receivingProcessor);
                    receivingProcessor.SetLotAttributeInfo(new LotAttributeInfo
                    {
                        NoUsedLot = true
                    });
                    receivingProcessor.SetProcessData(historys);
                    receivingProcessor.Exceute(receiptId);
                    // Processor state for the receipt is reset before CreatePutaway, after it, and
                    // again before confirmation.
                    putawayProcessor.SetProcessData(receiptId, false);//清理
                    var plist = putawayProcessor.CreatePutaway(receivingProcessor.Data);
                    putawayProcessor.SetProcessData(receiptId, false);//清理

                    var tpList = new List<putaway_task_detail>();
                    foreach (var p in plist)
                    {
                        // Each putaway line moves its full received quantity to actualPutawayLoc.
                        // InsertPutawayTaskDetail must be read straight after its own
                        // ManualPutaway call.
                        putawayProcessor.ManualPutaway(p.LINE_ID, actualPutawayLoc, p.RECEIVED_QTY, null, "");
                        tpList.Add(putawayProcessor.InsertPutawayTaskDetail);
                    }
                    putawayProcessor.SetProcessData(receiptId, false);
                    putawayProcessor.PutawayConfirm(tpList);
                    // The unit of work is flushed before the database transaction commits.
                    _unitofWork.Commit(true);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    LogEx.LogInfo($"入库单【{receiptId}】一键收货上架失败,原因:{ex.JsonSerializer(false)}");
                    // Rollback errors are only logged at debug level, so the rethrow below always
                    // surfaces the original exception.
                    try
                    {
                        _unitofWork.Reset();
                        transaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    throw;
                }
                finally
                {
                    transaction?.Dispose();
                }
            }
        }

        private List<ReceiptDetailHistoryEditDTO> GenerateHistorys(string receiptId, string receiveLoc, ReceivingProcessor receivingProcessor)
        {
            // Remaining is expected minus received minus rejected. For example, 10 − 6 − 1 = 3 is
            // included, while 10 − 8 − 2 = 0 is skipped.
            var rds = _repo.GetByQuery<receipt_detail>(p => p.RECEIPT_ID == receiptId && (p.EXPECTED_QTY - p.RECEIVED_QTY - p.REJECTED_QTY) > (decimal?)0, true, false);
            var hs = new List<ReceiptDetailHistoryEditDTO>();
            foreach (var rd in rds)
            {
                // The third argument is "receiptId-lineId", e.g. "R001-3".
                var lhs = receivingProcessor.GenerateRDH(rd, null, $"{receiptId}-{rd.LINE_ID}", receiveLoc);
                if (lhs != null && lhs.Any())
                    hs.AddRange(lhs);
            }

            return hs;
        }
        #endregion

        #region 关闭出库单明细
        /// <summary>
        /// 关闭出库单明细
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="lineId"></param>
        public void CloseShippingOrderDetail(string orderId, decimal lineId)
        {
            var order = _repo.Get<shipping_order>(p => p.SHIPPING_ORDER_ID == orderId, false);
            // The order must exist and be of type COTN or COSO before the line is looked up.
            order.CheckExists(tips: Tips.ORDER_UNEXISTS);
            CheckOrderTypes(order);
            var detail = _repo.Get<v_shipping_detail_list>(p => p.SHIPPING_ORDER_ID == orderId && p.LINE_ID == lineId, false);
            detail.CheckExists(tips: Tips.UNEXISTS);

            CheckDetailOrderStatus(detail);
            var details = new List<v_shipping_detail_list>();
            details.Add(detail);

            // When SOD_UDF27 is set, the single line is replaced by every COTN or COSO line
            // sharing that value, possibly across orders. Each of those lines must have status 10,
            // otherwise nothing is closed.
            if (!string.IsNullOrWhiteSpace(detail.SOD_UDF27))
            {
                var types = new List<string> { FromOrderType.COTN.ToString(), FromOrderType.COSO.ToString() };
                details = _repo.GetByQuery<v_shipping_detail_list>(p => p.SOD_UDF27 == detail.SOD_UDF27 && types.Contains(p.ORDER_TYPE_SC), true, false);
                CheckDetailOrderStatus(details);
            }

            var detailDic = details.GroupBy(p => p.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.ToList());
            var shippingService = _unity.Resolve<ShippingService>();
            // Commits are suppressed in both the shipping service and the unit of work, so all
            // orders' closures land in the single Commit at the end.
            shippingService.SetIsCommit(false);
            UnitOfWorkWrap.ProhibitCommit();
            foreach (var pair in detailDic)
            {
                string lineIds = string.Join(",", pair.Value.Select(p => p.LINE_ID).Distinct().ToList());
                var result = shippingService.CloseDetail(pair.Key, lineIds);
                if(result.Any(p=>p.IS_OK=="N"))
                {
                    // The first failing row's ERROR_MSG becomes the exception text, and the throw
                    // skips the final commit.
                    throw new BusinessException(result.FirstOrDefault(p=>p.IS_OK=="N")?.ERROR_MSG.R());
                }
            }
            UnitOfWorkWrap.ResetCommit();
            this.Commit();
        }

        private void CheckDetailOrderStatus(List<v_shipping_detail_list> details)
        {
            // Lists every offending line as "order-line", e.g. "SO1-2,SO3-1", in a single
            // exception.
            var errorDetail = details.Where(p => p.ORDER_STATUS_SC != 10).ToList();
            if (errorDetail != null && errorDetail.Any())
                throw new BusinessException($"出库单明细[{string.Join(",", errorDetail.Select(p => $"{p.SHIPPING_ORDER_ID}-{p.LINE_ID}").ToList())}]状态为非开放状态,请检查!".R());
        }

        private void CheckDetailOrderStatus(v_shipping_detail_list detail)
        {
            if (detail.ORDER_STATUS_SC != 10)
                throw new BusinessException("只有开放状态的出库明细才允许关闭".R());
        }

        private void CheckOrderTypes(shipping_order order)
        {
            // Only COTN and COSO orders may have lines closed here.
            if (order.ORDER_TYPE_SC.IsNotIn(new[] { FromOrderType.COTN.ToString(), FromOrderType.COSO.ToString() }))
                throw new BusinessException("当前订单类型不允许执行明细关闭操作".R());
        }
        #endregion
    }
}
