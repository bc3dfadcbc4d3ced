/*
 * Closes and allocates move orders, one order at a time, and gathers per-order outcomes as
 * SyncResult entries. Closing sets the order's detail lines and wave-pick lines to Closed,
 * commits, and then updates the header status; it returns an empty string when nothing failed.
 * Allocation locks every requested order first, then works each order's unfulfilled lines grouped
 * by SKU through SaveAllocate. It also writes an operation log and moves the header to Allocated.
 * After the locks are released, the private helpers write event-log messages for the orders that
 * had at least one line allocated, on a background task.
 */
using SCM.WMS7.Service.Common;
using Quantum.Framework.WebApp.ApiProxy;
using Newtonsoft.Json.Linq;
using SCM.Contract.RoleManage;
using SCM.Contract.Common;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Interface.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.QueryDTO;
using System;
using System.Collections.Generic;
using System.Linq;

using SCM.WMS7.DTO.Interface.QueryDTO;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.DTO;
using Quantum.FrameWorkCore.DBEx;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.ExcelModel;
using Quantum.Framework;
using Common.Log;
using SCM.WMS7.Service.PrintSrv;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Common;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.Services.Inv;
using Quantum.Service.WarehouseConsigner;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.Service.OperationLog;
using System.IO.Compression;
using SCM.WMS7.DTO.Enum.SCMLog;
using SCM.Contract.Configration;
using SCM.Contract.Mobile;
using SCM.Contract.TMS7;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.WMS.Common;
using SCM.Contract.WebWork;
using SCM.Contract.Cloud;
using Dapper;
using System.Transactions;
using SCM.WMS7.Service.Inv;
using FunctionStatusProxyService;
using SCM.WMS7.DTO.Config;
using FrameWorkCore = Quantum.FrameWorkCore;
namespace SCM.WMS7.Service
{
    // 出库订单服务实现
    public partial class InvInfoService: BaseService,IOutboundInfoService
    {
        /// <summary>
        /// Each order is handled on its own, and an exception is caught and recorded against that
        /// order so the loop goes on. The exception is any open allocation, which returns at once
        /// with a message naming the order and line. Orders already committed earlier in the loop
        /// stay closed, and later orders are not touched.
        /// </summary>
        public string Closed(List<string> moveids, CloseOrderInfo closeOrderInfo)
        {
            // Every repository below is resolved from the same container, so their staged changes
            // are written together by the shared unit of work's Commit.
            var unity = UnityTool.GetUnityContainer();
            var invMoveRes = unity.Resolve<CrudRepository<inv_move>>();
            var invMoveDetRes = unity.Resolve<CrudRepository<inv_move_detail>>();
            var invPickDetRes = unity.Resolve<CrudRepository<inv_move_pick_detail>>();
            var invFac = unity.Resolve<InvFunction>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            List<SyncResult> results = new List<SyncResult>();
            foreach (var moveid in moveids)
            {
                try
                {
                   
                    var invMove = invMoveRes.GetByID(moveid);
                    #region 更新出库单行状态
                    var invMoveDets = invMoveDetRes.GetByQuery(p => p.MOVE_ID == moveid, true);
                    foreach (var ele in invMoveDets)
                    {
                        // A line that still holds allocated quantity blocks closing. The method
                        // returns here, so the Commit further down never runs for this order.
                        if (ele.MOVE_ALLOCATED_QTY > 0)
                        {
                                return $"{moveid},{ele.LINE_ID},{FrameWorkCore.WebUI.C.R("InvInfoService_000389")}";
                        }
                        ele.MOVE_STATUS_SC = InvMoveStatus.Closed;
                        invMoveDetRes.Update(ele);
                    }
                    #endregion

                    #region 更新波次拣货单行状态
                    var invPickDets = invPickDetRes.GetByQuery(p => p.MOVE_ID == moveid, true);
                    foreach (var ele in invPickDets)
                    {
                        ele.MOVE_STATUS_SC = InvMoveStatus.Closed;
                        invPickDetRes.Update(ele);
                    }
                    #endregion

                    // The log entry is built before the commit and marked successful in advance.
                    // If the commit throws, the catch below still records a failure result for the
                    // order.
                    var operationLogProcessor = unity.Resolve<IOperationLogProcessor>();
                    operationLogProcessor.Log(new OperationInfo()
                    {
                        BussnessId = invMove.MOVE_ID,
                        Operation = Operation.Close,
                        OperationModule = OperationModule.MOVE,
                        Status = OperationStatus.Success
                    });

                    invMove.MOVE_REMARK = closeOrderInfo.CloseRemark;
                    invMove.ORDER_CLOSE_REASON = closeOrderInfo.CloseReason;

                   
                    // The commit runs once per order, so a failure on a later order does not roll
                    // back an earlier one.
                    unitOfWork.Commit(true);

                    // The header status is updated only after the line changes are committed. A
                    // non-empty return string counts as failure and is recorded as an error result
                    // rather than thrown.
                    var result = invFac.UpdateInvMoveStatus(moveid, InvMoveStatus.Closed);
                    if (!string.IsNullOrEmpty(result))
                    {
                        results.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = moveid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = $"{FrameWorkCore.WebUI.C.R("VAS_000273")},{FrameWorkCore.WebUI.C.R("VAS_000274")}:{result}"
                        });
                    }
                }
                catch (Exception ex)
                {

                    results.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = moveid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = $"{FrameWorkCore.WebUI.C.R("VAS_000288")}:{ex.Message}"
                    });
                }
            }

            // Results are split by whether they carry a line id. Line-level failures produce a
            // summary with counts, and order-level failures are joined with semicolons.
            var notLineError = results.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList();
            var otherError = results.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID == "").ToList();

            if (notLineError.Count > 0)
            {
                var okList = results.Where(w => w.IS_OK == "Y" && w.DATA_LINE_ID != "").ToList();
                // The doubled braces inside the interpolated string survive as the format
                // placeholders {1}, {2} and {3}. string.Format fills them with the following
                // arguments: the ok-line count, the failed-line count, and the joined messages.
                return string.Format($"{FrameWorkCore.WebUI.C.R("VAS_000002")}:{{1}}{FrameWorkCore.WebUI.C.R("LineID")},{FrameWorkCore.WebUI.C.R("VAS_000276")}{{2}},{FrameWorkCore.WebUI.C.R("VAS_000274")}:{{3}}",
                    results.Count - otherError.Count,
                    okList.Count,
                    notLineError.Count,
                    string.Join(";", notLineError.Select(s => s.ERROR_MSG).ToArray()) + string.Join(";", otherError.Select(s => s.ERROR_MSG).ToArray())
                );
            }

            if (otherError.Count > 0)
            {
                return string.Join(";", otherError.Select(s => s.ERROR_MSG).ToArray());
            }


            return "";
        }
        /// <summary>
        /// Returns one result per order-level outcome, plus whatever line results SaveAllocate
        /// produces. wh is passed by reference to the container lookup and then forwarded to every
        /// status update and allocation call.
        /// </summary>
        public List<SyncResult> Allocate(List<string> moveids, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            List<SyncResult> results = new List<SyncResult>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            var invMoveRes = unity.Resolve<CrudRepositoryBase>();
            var invMoveDetRes = unity.Resolve<CrudRepository<inv_move_detail>>();
            var invFac = unity.Resolve<InvFunction>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var successList = new List<string>();
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("MoveProcessing"))
            { 
                // The expiry grows with the batch size. For two orders it is 60000 × 2 × 30 =
                // 3,600,000.
                lockManager.SetExpireTime(60000 * moveids.Count * 30);
                lockManager.SetWhId(CommonMethod.GetWhGid(unity));

                var cache=unity.Resolve<CacheManagerEx>();
                // All orders are locked before any is processed. For each one, a description keyed
                // by the order id is cached for the lock's lifetime, and the lock is initialised
                // and taken on that id.
                foreach (var moveId in moveids)
                {
                    cache.Set<string>(new string[] { "MoveProcessingDescr", moveId }, FrameWorkCore.WebUI.C.R("MOVE") +  FrameWorkCore.WebUI.C.R("分配"),lockManager.ExpireSecondTime);
                    lockManager.Init(moveId);
                    lockManager.Lock();
                }

                
                foreach (var moveid in moveids)
                {
                    try
                    {
                        // Any exception thrown here is caught below and recorded as a failure for
                        // this order only.
                        CheckWavePickTaskDoing(unity);
                        //验证是否存在未分配数量
                        var invMoveDet = invMoveDetRes.GetQueryableByQuery(q => q.MOVE_ID == moveid, false);
                        // An order with no detail lines at all ends the whole call right here.
                        // Orders after it are not processed, and the message dispatch after the
                        // lock block is skipped.
                        if (invMoveDet == null || !invMoveDet.Any())
                        {
                            results.Add(new SyncResult
                            {
                                WH_ID = "",
                                DATA_ID = moveid,
                                DATA_LINE_ID = "",
                                IS_OK = "N",
                                ERROR_MSG = FrameWorkCore.WebUI.C.R("InvInfoService_000394")
                            });

                            return results;
                        }
                        else
                        {
                            // Only lines still short of their quantity are kept. For example, with
                            // MOVE_QTY 10, allocated 4 and confirmed 3, the sum is 7 < 10, so the
                            // line stays.
                            invMoveDet = invMoveDet.Where(q => q.MOVE_ALLOCATED_QTY + q.MOVE_CONFIRM_QTY < q.MOVE_QTY);
                            if (invMoveDet == null || !invMoveDet.Any())
                            {
                                
                                // Every line is already covered, so there is nothing to allocate.
                                // A header still in New is only moved to Allocated and reported as
                                // ok.
                                var invMove = invMoveRes.GetByID<inv_move>(moveid);
                                if (invMove != null && invMove.MOVE_STATUS_SC == InvMoveStatus.New)
                                {
                                    invFac.UpdateInvMoveStatus(moveid, InvMoveStatus.Allocated,false,wh);

                                    results.Add(new SyncResult
                                    {
                                        WH_ID = "",
                                        DATA_ID = moveid,
                                        DATA_LINE_ID = "",
                                        IS_OK = "Y",
                                    });
                                }

                                // For a single-order call this returns straight away, before the
                                // message dispatch at the end runs.
                                if (moveids.Count == 1)
                                {
                                    return results;
                                }
                                continue;
                            }

                            // Lines are grouped by SKU, so all lines for one SKU go to a single
                            // SaveAllocate call. Each group is ordered descending by the order id
                            // concatenated with the line id as text.
                            var listSkus = invMoveDet.Select(s => s.SKU_ID).Distinct().ToList();
                            var dqList = new List<object>();
                            foreach (var item in listSkus)
                            {
                                var move_ = invMoveDet.Where(w => w.SKU_ID == item)
                                    .OrderByDescending(o => o.MOVE_ID + o.LINE_ID.ToString()).ToList();
                                dqList.Add(move_);
                            }
                            // Each SKU group is allocated in parallel under the current user and
                            // session, and the returned line results are added to the list.
                            var lineResults = MultiTaskFactory
                                .GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<inv_move_detail>(dqList), (item, index) =>
                                {
                                    // The login user and session id are read here and passed in
                                    // explicitly, so the parallel work runs under the caller's
                                    // identity.
                                    return (IEnumerable<SyncResult>)SaveAllocate(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);
                                });
                            results.AddRange(lineResults);

                            // No line results at all means nothing was attempted. The order is
                            // reported as failed, and its log, status update and message are
                            // skipped.
                            if (lineResults.Count == 0)
                            {
                                results.Add(new SyncResult
                                {
                                    WH_ID = "",
                                    DATA_ID = moveid,
                                    DATA_LINE_ID = "",
                                    IS_OK = "N",
                                    ERROR_MSG = FrameWorkCore.WebUI.C.R("InvInfoService_000394"),
                                });
                                continue;
                            }
                            else
                            {
                                try
                                {

                                    // The log records how many lines succeeded and failed. A
                                    // failure to write it is only written to the error log and
                                    // does not change the allocation outcome.
                                    var operationLogProcessor = unity.Resolve<IOperationLogProcessor>();
                                    operationLogProcessor.UdfLog(new UdfOperationInfo()
                                    {
                                        BussnessId = moveid,
                                        Status = OperationStatus.Success,
                                        OperationModule = OperationModule.MOVE,
                                        OperationLog = $"#整单分配#:#成功#:{lineResults.Where(w => w.IS_OK == "Y").Count()},#失败#:{lineResults.Where(w => w.IS_OK == "N").Count()}",
                                        IsCommit = true
                                    });
                                }
                                catch (Exception eek)
                                {
                                    LogEx.LogError("移动分配保存操作信息错误");
                                    LogEx.LogError(eek);
                                }
                            }

                            // Only orders with at least one allocated line get the allocated
                            // message later.
                            if (lineResults.Any(n => n.IS_OK == "Y"))
                            {
                                successList.Add(moveid);
                            }

                            // The header status update runs even when every line failed. A
                            // non-empty return string is turned into an order-level failure
                            // result.
                            var result = invFac.UpdateInvMoveStatus(moveid, InvMoveStatus.Allocated,false, wh);
                            if (!string.IsNullOrEmpty(result))
                            {
                                results.Add(new SyncResult
                                {
                                    WH_ID = "",
                                    DATA_ID = moveid,
                                    DATA_LINE_ID = "",
                                    IS_OK = "N",
                                    ERROR_MSG = $"{FrameWorkCore.WebUI.C.R("VAS_000273")},{FrameWorkCore.WebUI.C.R("VAS_000274")}:{result}"
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        results.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = moveid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = $"{FrameWorkCore.WebUI.C.R("VAS_000277")}:{ex.Message}"
                        });
                    }
                }
            }

            // This runs outside the using block, after the locks are released. The messages are
            // written on a background task with its own warehouse context, so Allocate returns
            // without waiting for them.
            if (successList.Count > 0)
            {
                TaskContextExtensions.RunAsync(new TaskContextWithWh(unity), (object ids, IWmsWorkContext taskUnity) =>
                {
                    SendInvMoveAllocatedMessage(taskUnity, ids as IEnumerable<string>);
                }, successList);
            }
            return results;
        }
        /// <summary>
        /// Writes one "移动单分配" event log entry for a single order. The payload is the serialised
        /// order id and warehouse id, and the entry is tagged with the order as its bill id.
        /// </summary>
        public void SendInvMoveAllocatedMessage(IWmsWorkContext unity,string moveId)
        {
            var login = Utility.GetLoginUser();
            var useSession = Utility.GetUserSessionID();
            var whId = CommonMethod.GetWhGid(unity);

            MessageTool.SaveEventLog("WMS", "移动单分配", JsonConvert.JsonSerializer(new { moveId, whId }, false), login, useSession,
                        billId: moveId,
                        wh: CommonMethod.GetWh(unity));
        }

        /// <summary>
        /// Batch form used after allocation. Each order becomes a tuple of its serialised payload
        /// and its id, and all tuples are written in one SaveEventLogs call.
        /// </summary>
        private void SendInvMoveAllocatedMessage(IWmsWorkContext unity, IEnumerable<string> moveIds)
        {
            var login = Utility.GetLoginUser();
            var useSession = Utility.GetUserSessionID();
            var whId = CommonMethod.GetWhGid(unity);

            MessageTool.SaveEventLogs("WMS", "移动单分配", 
                moveIds.Select(moveId => new Tuple<string, string>(JsonConvert.JsonSerializer(new { moveId, whId }, false), moveId)).ToList(),login, useSession,
                        whModel: CommonMethod.GetWh(unity));
        }

        /// <summary>
        /// Starts a "移动取消分配" event log through SaveBeginEventLog. The payload carries the order id,
        /// a caller-supplied guid and the warehouse id.
        /// </summary>
        private void SendBeginCancelAllocatedMessage(IWmsWorkContext unity, string moveId, string guid)
        {
            var login = Utility.GetLoginUser();
            var useSession = Utility.GetUserSessionID();
            var whId = CommonMethod.GetWhGid(unity);

           
           
            MessageTool.SaveBeginEventLog("WMS", "移动取消分配", JsonConvert.JsonSerializer(new { moveId, guid, whId }, false), login, useSession,
                        null, null, null, null,
                        CommonMethod.GetWh(unity), true);
        }

        /// <summary>
        /// Writes the "移动取消分配" event log with the same payload shape as
        /// SendBeginCancelAllocatedMessage, so the guid appears in both entries, and the order id
        /// serves as the bill id.
        /// </summary>
        private void SendCancelAllocatedMessage(IWmsWorkContext unity, string moveId, string guid)
        {
            var login = Utility.GetLoginUser();
            var useSession = Utility.GetUserSessionID();
            var whId = CommonMethod.GetWhGid(unity);
            MessageTool.SaveEventLog("WMS", "移动取消分配", JsonConvert.JsonSerializer(new { moveId, guid, whId }, false), login, useSession,
                        billId: moveId,
                        wh: CommonMethod.GetWh(unity));
        }
    }

}
