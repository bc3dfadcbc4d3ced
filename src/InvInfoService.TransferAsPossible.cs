/*
 * Allocates and confirms inventory transfer lines, and fans out a batch of inbound transfer
 * numbers to a per-number handler. Allocation and confirmation follow the same path. Each takes a
 * named lock keyed on the transfer (or on each given line), fills the transfer cache with the
 * lines that qualify, and throws a business exception when none do. It then hands the line ids out
 * in batches of 100, reloading the cache for each batch and passing it to the transfer processor.
 * Confirmation runs each batch in its own database transaction and turns failures into result
 * rows. SaveInvOtransferProcess runs SaveInvOtransfrtFlowInfo once per comma-separated number and
 * folds the results into one message string.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Dbhelper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Inv;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IService.IOutboundInfoService
    {
        /// <summary>
        /// Allocates the remaining open quantity of a transfer, either the whole order or just the
        /// listed lines, under a lock named "InvTransferAllocate".
        /// </summary>
        public List<SCM.WMS7.DTO.Other.SyncResult> TransferAllocateAsPossible(string invTransferId, List<decimal> lineIds = null)
        {
            var processList = new List<SCM.WMS7.DTO.Other.SyncResult>();

            // Uses the container held by the service when one is set, otherwise the global
            // container.
            var unity = _unity ?? Tools.UnityTool.GetUnityContainer();
            // The lock manager lives for the whole using block, so every batch below runs while
            // the keys registered here are held.
            using (var quantumLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("InvTransferAllocate", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                // Expiry and warehouse id are set before any key is added and before Lock is
                // called.
                quantumLock.SetExpireTime(3000);
                quantumLock.SetWhId(CommonMethod.GetWhGid(unity));

                if (lineIds == null)
                {
                    quantumLock.Init

(invTransferId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                }
                else
                {
                    foreach (var i in lineIds)
                    {
                        quantumLock.Init

(invTransferId, i, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    }
                }

                // Lock is called only after every key has been added with Init.
                quantumLock.Lock();

                //预报分配实现
                CacheInvTransferRelatedData cacheService = unity.Resolve<CacheInvTransferRelatedData

>();
                var transferProc = unity.Resolve<InvTransferProcessor>();
                //未分配
                var allocateStatus = new List<int> { DTO.Enum.InvTransferStatus.New, DTO.Enum.InvTransferStatus.PartAllocated, DTO.Enum.InvTransferStatus.PartConfirmed };

                // Lines qualify when remaining = TRANSFER_QTY - TRANSFER_ALLOCATED_QTY -
                // TRANSFER_CONFIRM_QTY is positive, e.g. 10-4-3 = 3 qualifies while 10-6-4 = 0 is
                // skipped.
                DefaultLambdaExpression<inv_transfer_detail> dle = new DefaultLambdaExpression<inv_transfer_detail>(c =>
                allocateStatus.Contains(c.TRANSFER_STATUS_SC)
                && (c.TRANSFER_QTY - c.TRANSFER_ALLOCATED_QTY - c.TRANSFER_CONFIRM_QTY) > 0);
                // The line filter is added only for a non-empty list, so an empty list selects
                // every qualifying line of the transfer.
                if (lineIds != null && lineIds.Any())
                {
                    dle.Contains("LINE_ID", lineIds);
                }


                // This first fill loads the header, status and filtered detail rows into the fresh
                // lists, and the header is then registered by transfer id.
                cacheService.Fill(new List<string> 

{ invTransferId }, new 
                    List<inv_transfer>(), new List<inv_transfer_status>(), new List<inv_transfer_detail>(), null, null, dle.GetExpression(), null);

                cacheService.Register

(invTransferId, null, null);
                var orderDetails = cacheService.GetDetails();

                // The message is the transfer id, the comma-joined line ids (empty when none were
                // given) and a resource text.
                if (orderDetails.Count == 0)
                {
                    throw new BusinessException(invTransferId + "," + (lineIds == null ? "" : string.Join(",", lineIds)) + C.R("InvTransferOrderService_00005"));
                }
                var wrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                var uit = unity.Resolve<UnitOfWork

<scmwmsContext>>();



                // Settings for the processor: order update on, auto-commit off, flow-status check
                // off, pick-task check on, detail reload off.
                transferProc.SetOperation(new InvtransferOperation { IsUpdateOrder = true, IsAutoCommit = false, IsCheckFlowStatus = false, IsCheckPickTask = true, IsReloadDetail = false });

                // Commits through the wrap are prohibited and processor auto-commit is turned off
                // before the loop, so each batch starts with these settings.
                wrap.ProhibitCommit();
                transferProc.DisabledAutoCommit

();
                transferProc.EnableUnitOfWorkWrap

();

                // The qualifying line ids go to BatchProcess with a size of 100. The loop asks for
                // ids until it reports IsProcessEnd.
                List<decimal> all = orderDetails.Select(n => n.LINE_ID).ToList();
                int size = 100;
                BatchProcess<decimal> bp = new BatchProcess<decimal>(all, size);
                while (!bp.IsProcessEnd)
                {
                    List<decimal> orderLineIds = bp.GetProcessData();
                    // Header and status lists are passed as null, so only detail rows are
                    // reloaded. They are chosen by batch line id alone, without repeating the
                    // status and remaining-quantity filter.
                    cacheService.Fill(new List<string> 

{ invTransferId }, null, null, new List<inv_transfer_detail>(), null, null, n => orderLineIds.Contains(n.LINE_ID), null);
                    cacheService.Register

(invTransferId, null, null);
                    var orderLines = cacheService.GetDetails();
                    // A batch that reloads no lines ends the loop, so any later batches are not
                    // processed.
                    if (orderLines.Count == 0)
                    {
                        break;
                    }
                    var skuIds = orderLines.Select(n => n.SKU_ID).Distinct().ToArray();
                    // Lot, lot-attribute and location lists are filled only when the cache holds a
                    // transfer header.
                    if (cacheService.GetOrder() != null)
                    {
                        cacheService.FillInvLot(new List<inv_lot>());
                        cacheService.FillLotAttri(new List<lot_attribute>());
                        cacheService.FillLocation(new List<location>());
                    }
                    // The processor takes the freshly filled cache, and Allocate is run through
                    // AppServiceCommon.Commit together with the transfer application service.
                    transferProc.SetReleaseData(cacheService);
                    AppServiceCommon.Commit
(transferProc.Allocate, unity.Resolve<InvTransferAppService>());
                }
            }
            return processList;
        }

        /// <summary>
        /// Confirms allocated quantity on a transfer, optionally narrowed to lines and pick rows,
        /// under a lock named "InvTransferConfirm". Failures are returned as rows with IS_OK = "N"
        /// instead of being thrown from the batch loop.
        /// </summary>
        public List<SCM.WMS7.DTO.Other.SyncResult> TransferConfirmAsPossible(string invTransferId, List<decimal> lineIds = null, List<string> pickIds = null)
        {
            List<SCM.WMS7.DTO.Other.SyncResult> processList = new List<SCM.WMS7.DTO.Other.SyncResult>();
            // Unlike allocation, this always takes the global container.
            var unity = Tools.UnityTool.GetUnityContainer();
            using (var quantumLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("InvTransferConfirm", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                quantumLock.SetExpireTime(3000);
                quantumLock.SetWhId(CommonMethod.GetWhGid(unity));
                if (lineIds == null)
                {
                    quantumLock.Init

(invTransferId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                }
                else
                {
                    foreach (var i in lineIds)
                    {
                        quantumLock.Init

(invTransferId, i, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    }
                }

                quantumLock.Lock();
                var custom = UserContext.GetLoginUser();
                // A begin event is logged with the warehouse, the transfer id, the line and pick
                // filters and the user id.
                SendPreStandardBeginEventLog(unity, new { v = CommonMethod.GetWhGid(unity), invTransferId, lineIds, pickIds, custom.UserID }, StandardPreEventCode.INV_PRE_TRANSFER_CONFIRM);

                //异常修改 修改成处理单条 
                var transferProc = unity.Resolve<InvTransferProcessor>();
                CacheInvTransferRelatedData cacheService = unity.Resolve<CacheInvTransferRelatedData

>();
                // Only lines with allocated quantity above zero are loaded. Pick details are
                // narrowed by line ids and by pick GUIDs when those lists are non-empty.
                DefaultLambdaExpression<inv_transfer_detail> dle = new DefaultLambdaExpression<inv_transfer_detail>(c => c.TRANSFER_ALLOCATED_QTY > 0);
                DefaultLambdaExpression<inv_transfer_pick_detail> dlep = new DefaultLambdaExpression<inv_transfer_pick_detail>();
                if (lineIds != null && lineIds.Any())
                {
                    dle.Contains("LINE_ID", lineIds);
                    dlep.Contains("LINE_ID", lineIds);
                }
                if (pickIds != null && pickIds.Any())
                {
                    dlep.Contains("GUID", pickIds);
                }
                // The first fill also loads pick detail rows, using the second expression as their
                // filter.
                cacheService.Fill(new List<string> 

{ invTransferId }, new 
                    List<inv_transfer>(), new List<inv_transfer_status>(), new List<inv_transfer_detail>(), new 
                    List<inv_transfer_pick_detail>(), null, dle.GetExpression(), dlep.GetExpression());


                cacheService.Register

(invTransferId, null, null);
                var orderDetails = cacheService.GetDetails();

                if (orderDetails.Count == 0)
                {
                    throw new BusinessException(invTransferId + "," + (lineIds == null ? "" : string.Join(",", lineIds)) + C.R("InvTransferOrderService_00005"));
                }

                var wrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                var uit = unity.Resolve<UnitOfWork

<scmwmsContext>>();

                transferProc.DisabledAutoCommit

();

                // The processor gets the same operation settings as in allocation.
                transferProc.SetOperation(new InvtransferOperation { IsUpdateOrder = true, IsAutoCommit = false, IsCheckFlowStatus = false, IsCheckPickTask = true, IsReloadDetail = false });

                wrap.ProhibitCommit();
                transferProc.EnableUnitOfWorkWrap

();

                List<decimal> all = orderDetails.Select(n => n.LINE_ID).ToList();

                int size = 100;
                BatchProcess<decimal> bp = new BatchProcess<decimal>(all, size);
                while (!bp.IsProcessEnd)
                {
                    List<decimal> orderLineIds = bp.GetProcessData();
                    // When no pick ids were given, pickIds is replaced by an empty list. Its count
                    // stays zero, so the flag is true again on every later batch.
                    var isNullPickIdsFilter = pickIds == null || pickIds.Count == 0;
                    if (isNullPickIdsFilter)
                    {
                        pickIds = new List<string>();
                    }
                    // Detail rows are matched by batch line id. Pick rows are matched by batch
                    // line id and, when a pick filter exists, by GUID in pickIds.
                    cacheService.Fill(new List<string> 

{ invTransferId }, null, null, new List<inv_transfer_detail>(), new List<inv_transfer_pick_detail>(), null, n => orderLineIds.Contains(n.LINE_ID), n => orderLineIds.Contains(n.LINE_ID) && (isNullPickIdsFilter || pickIds.Contains(n.GUID)));

                    cacheService.Register

(invTransferId, null, null);
                    var orderLines = cacheService.GetDetails();
                    if (orderLines.Count == 0)
                    {
                        break;
                    }
                    var skuIds = orderLines.Select(n => n.SKU_ID).Distinct().ToArray();
                    if (cacheService.GetOrder() != null)
                    {
                        cacheService.FillInvLot(new List<inv_lot>());
                        cacheService.FillLotAttri(new List<lot_attribute>());
                        cacheService.FillLocation(new List<location>());
                    }
                    // Commits are prohibited again and the wrap re-enabled for each batch, because
                    // the previous batch's ResetCommit lifted the prohibition.
                    wrap.ProhibitCommit();
                    transferProc.SetReleaseData

(cacheService);
                    transferProc.EnableUnitOfWorkWrap();
                    // Each batch gets its own ReadCommitted transaction on the unit of work's
                    // context, so a failing batch does not undo batches already committed.
                    using (IDbContextTransaction tran = uit.DataContext.Database.BeginTransaction

(IsolationLevel.ReadCommitted))
                    {
                        try
                        {

                            processList.AddRange(transferProc.Confirm

());
                            // The wrap's prohibition is lifted and it commits before the database
                            // transaction is committed.
                            wrap.ResetCommit();
                            wrap.Commit();
                            tran.Commit

();
                        }
                        catch (Exception ex)
                        {
                            // On failure the wrap is reset and a failure row carrying the transfer
                            // id and the message is added. The transaction is disposed without
                            // Commit, which in EF Core rolls it back.
                            wrap.Reset();
                            LogEx.LogError(ex);
                            processList.Add(new 
                                DTO.Other.SyncResult { IS_OK = "N", DATA_ID = invTransferId, ERROR_MSG = ex.Message });
                            LogEx.LogError(ex);
                        }
                    }
                }
                // After the loop, OMS and confirm messages are sent for the cached transfer
                // header, even when some batches failed.
                var service = unity.Resolve<InvTransferService>();
                service.SetData(cacheService.GetOrder());
                service.SendOMSMessage();
                service.SendConfirmMessage();
            }
            return processList;
        }

        /// <summary>
        /// 通过SaveInvOtransferProcess的异步处理，支撑端批量处理TMS100到WMS的调入接口
        /// </summary>
        public string SaveInvOtransferProcess(List<SCM.WMS7.DTO.Other.StatusBar> InvStatusList, string invotransferids)
        {
            // Collects one or more result rows per transfer number.
            List<SCM.WMS7.DTO.Other.SyncResult> processList = new List<SCM.WMS7.DTO.Other.SyncResult>();
            // Empty entries are dropped, e.g. "A,,B," gives A and B.
            List<string> invOtransferNoList = invotransferids.Split(new char[] 

{ ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                
            //执行结果处理显示
            List<SCM.WMS7.DTO.Other.SyncResult> ERRMSG;
            List<SCM.WMS7.DTO.Other.SyncResult> ERRMSGNoLIne;


            try
            {
                //对每个invOtransferNo开启异步线程，获取其status后，使用SaveInvOtransfrtFlowInfo进行处理
                List<SaveDelegate> delegateList = new List<SaveDelegate>();
                List<object> processDatas = new List<object>();
                List<IAsyncResult> isAlist = new List<IAsyncResult>();

                foreach (string invOtransferNo in invOtransferNoList)
                {
                    SaveDelegate saveDelegate = new SaveDelegate(SaveInvOtransfrtFlowInfo);
                    // Each work item pairs one transfer number with the same shared status list.
                    processDatas.Add(new Dictionary<string, 

List<SCM.WMS7.DTO.Other.StatusBar>>() { { invOtransferNo, InvStatusList } });
                    delegateList.Add(saveDelegate);
                }
                // Work items pass through ThreadExecLimit to MultiTaskFactory. The callback
                // handles each one with SaveInvOtransfrtFlowInfo, passing the login user and
                // session id read inside the callback.
                processList = SCM.WMS7.Service.Common.

MultiTaskFactory.GetResult<object, SCM.WMS7.DTO.Other.SyncResult>(SCM.WMS7.Service.Common.CommonMethod.ThreadExecLimit<Dictionary<string, List<SCM.WMS7.DTO.Other.StatusBar>>>(processDatas), (item, index) =>

                {
                    return SaveInvOtransfrtFlowInfo(item, Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser(), Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID());
                });
               
            }
            catch (Exception ex)
            {

                // Any exception from the fan-out adds one failure row whose DATA_ID is the whole
                // input string and whose DATA_LINE_ID is empty.
                processList.Add(new 

SCM.WMS7.DTO.Other.SyncResult() { WH_ID = "", DATA_ID = invotransferids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InboundInfoService_000043") + ":" + ex.Message });
            }
            //从处理结果中抽取错误信息，返回提示出来
            ERRMSG = processList.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList();
            // Failures are split by DATA_LINE_ID. Empty means a header-level failure, and any
            // other value, including null, counts as a line-level failure.
            ERRMSGNoLIne = processList.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID == "").ToList();
            //后续要返回的信息是eclp的推送记录日志，要求说明执行的成功数量，失败数量，失败原因，如果新建，则返回新建数量。
            if (ERRMSG.Count > 0)
            {
                // With line failures, the format receives all rows minus header failures,
                // successful line rows, failed line rows, and messages with line-level ones first.
                // For example, 10 rows with 2 header failures, 3 line failures and 5 line
                // successes give 8, 5 and 3.
                var yesILLIST = processList.Where(w => w.IS_OK == "Y" && w.DATA_LINE_ID != "").ToList();
                return string.Format(C.R("InvInfoService_000537"), processList.Count - ERRMSGNoLIne.Count, yesILLIST.Count, ERRMSG.Count, string.Join(";", ERRMSG.Select

(s => s.ERROR_MSG).ToArray()) + string.Join(";", ERRMSGNoLIne.Select(s => s.ERROR_MSG).ToArray()));
            }
            // With only header failures, their messages are joined by ';'. With no failures the
            // result is an empty string.
            if (ERRMSGNoLIne.Count > 0)
            {
                return string.Join(";", ERRMSGNoLIne.Select(s => s.ERROR_MSG).ToArray());
            }
            return "";
        }
    }
}
