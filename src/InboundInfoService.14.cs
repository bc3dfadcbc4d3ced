/*
 * Confirms putaway tasks for an inbound receipt and records the outcome per task line.
 * PutawayConfirm locks the receipt, loads the chosen or all in-progress task details, groups them
 * by SKU and runs ExecutePutawayConfirm on each group through the parallel runner. It then updates
 * the receipt's putaway progress and status, logs an operation, commits, and after the lock is
 * released tries to create QC details. AutoPutawayAndConfirm first checks the receipt and
 * generates tasks for the given receipt lines in the caller's work context, then confirms them the
 * same way and may start a background message send.
 */
using FunctionStatusProxyService;
using SCM.WMS7.DTO;
namespace SCM.WMS7.Service
{
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using Quantum.Framework;
using Quantum.Framework.QuantumContexts;
public partial class InboundInfoService : BaseService,IInboundInfoService
{

        /// <summary>
        /// SaveWHDelegate worker: confirms one SKU's putaway tasks (obj is a List of
        /// putaway_task_detail) in a child scope, committing each task; one result per task.
        /// </summary>
        public List<SyncResult> ExecutePutawayConfirm(object obj, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null)
        {
            // Sets the caller's login user and session id on the current logical context, since
            // this runs as a worker of the parallel runner in the two methods below.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var results = new List<SyncResult>();
            // Each call gets its own child container, so every SKU group uses its own work context
            // and unit of work, apart from the caller's.
            using (var scope = UnityTool.GetCreateChildContainer(wh))
            {
                var unity = scope.WorkContext as IWmsWorkContext;
                var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var inboundFunction = unity.Resolve<InboundFunction>();
                // obj must be a List<putaway_task_detail>; any other type throws here, outside the
                // per-task try, and ends the whole call.
                foreach (var ptd in (List<putaway_task_detail>)obj)
                {
                    try
                    {
                        inboundFunction.ExecutePutawayConfirm(unity, uow, ptd, wh);
                        // Commits after each task, so a later failing task does not undo tasks
                        // already committed in this loop.
                        uow.Commit();
                        // One result per task: DATA_ID is the receipt id and DATA_LINE_ID is the
                        // task line number as text.
                        results.Add(new SyncResult { WH_ID = ptd.WH_ID, DATA_ID = ptd.RECEIPT_ID, DATA_LINE_ID = ptd.PT_LINE_ID.ToString(), IS_OK = "Y" });
                    }
                    catch (Exception ex)
                    {
                        // A failure is reported as "N" with only the exception message, and the
                        // loop goes on with the next task.
                        results.Add(new SyncResult { WH_ID = ptd.WH_ID, DATA_ID = ptd.RECEIPT_ID, DATA_LINE_ID = ptd.PT_LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = ex.Message });
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// lineids is a comma-separated list of putaway_task_detail GUIDs, not line numbers; null
        /// or empty means all tasks still Processing.
        /// </summary>
        public List<SyncResult> PutawayConfirm(string receiptid, string lineids, WHConfigQueryDTO wh = null)
        {
            var ret = new List<SyncResult>();
            var logininfo1 = UserContext.GetLoginUser();
            var lastCallResult = string.Empty; //记录上一步调用的执行结果
            var unity = UnityTool.GetUnityContainer(ref wh);
            UnitOfWork<scmwmsContext> uw = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var rp_receiptinfo = unity.Resolve<CrudRepository<receipt>>();
            var rp_putaway_detail = unity.Resolve<CrudRepository<putaway_detail>>();
            var rp_putaway_task_detail = unity.Resolve<CrudRepository<putaway_task_detail>>();
            var inboundfun = unity.Resolve<InboundFunction>();
            var inboundCommon = unity.Resolve<InboundCommonMethod>();
            List<putaway_task_detail> lstallPTD = null;
            // Lock keyed on "Putaway" plus the receipt id, retried once; it is held until the
            // using block ends, which covers the commit but not the QC step.
            using (FunctionStatusProxyService.QuantumLockManagerProxy lockmanager
                = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Putaway", receiptid, null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                    // Scopes the lock to the warehouse of this work context before taking it.
                    lockmanager.SetWhId(CommonMethod.GetWhGid(unity));
                    lockmanager.Lock();

                    var receiptinfo = rp_receiptinfo.GetByID(receiptid);
                    lstallPTD = new List<putaway_task_detail>();
                    List<decimal> ptdlinelist = new List<decimal>();
                    if (!string.IsNullOrEmpty(lineids))
                    {
                        // Empty tokens are dropped, e.g. "g1,,g2" gives ["g1","g2"]; these match
                        // task GUIDs of this receipt only.
                        var guidlist = (from s in lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList() select s).ToList();
                        lstallPTD = rp_putaway_task_detail.GetByQuery(d => d.RECEIPT_ID.Equals(receiptid) && guidlist.Contains(d.GUID), true).ToList();
                        ptdlinelist = lstallPTD.Select(d=> d.PT_LINE_ID).ToList();
                    }
                    else
                    {
                        // Without lineids every task of the receipt in Processing status is
                        // confirmed.
                        lstallPTD = rp_putaway_task_detail.GetByQuery(d => d.RECEIPT_ID.Equals(receiptid) && d.PT_STATUS_SC == PutawayStatus.Processing, true).ToList();
                        ptdlinelist = lstallPTD.Select(d=> d.PT_LINE_ID).ToList();
                    }
                    // Nothing to confirm gives a single "N" result for the receipt; returning
                    // inside the using still disposes the lock.
                    if (lstallPTD == null || lstallPTD.Count == 0)
                    {
                        ret.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = receiptid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("VAS_000283")
                        });
                        return ret;
                    }
                    // Each distinct SKU becomes one batch, so tasks of one SKU run in sequence
                    // within one worker.
                    var lstskus = lstallPTD.Select(s => s.SKU_ID).Distinct().ToList();

                    List<SaveWHDelegate> myinblist = new List<SaveWHDelegate>();
                    List<object> postObjects = new List<object>();
                    List<IAsyncResult> taskList = new List<IAsyncResult>();
                    foreach (var item in lstskus)
                    {
                        var lstptd = lstallPTD.Where(w => w.SKU_ID == item).OrderByDescending(o => o.RECEIPT_ID + o.PT_LINE_ID.ToString()).ToList();
                        var td = new SaveWHDelegate(ExecutePutawayConfirm);
                        postObjects.Add(lstptd);
                        myinblist.Add(td);
                    }
                    // Each post object is one SKU's task list passed as obj; the merged per-task
                    // results replace ret.
                    ret = MultiTaskFactory.GetResult(CommonMethod.ThreadExecLimit<putaway_task_detail>(postObjects, true), (postObject, index) =>
                    {
                        return ExecutePutawayConfirm(postObject, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);
                    }, null);
                    var ptdlist = rp_putaway_detail.GetByQuery(d => d.RECEIPT_ID.Equals(receiptid) && ptdlinelist.Contains(d.LINE_ID), true);
                    //开始上架确认（ 考虑到信息传输的准确性，故将inventory_detail,inventory_summary_new的数据更新放在交接单传输信息当中

                    inboundfun.UpdateReceiptPTStatus(receiptinfo.RECEIPT_ID, wh);//更新上架进度
                    //操作记录

                    lastCallResult += inboundCommon.UpdateReceiptStatusAsync(receiptinfo.RECEIPT_ID, ReceiptStep.Putaway, wh, false);

                    var localnum = lstallPTD.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();
                    inboundCommon.ReceiptOperationNew(receiptid, string.Empty, "BaseInfoService_000064", string.Join(",", localnum.ToArray()) + " {1} {2}", "VAS_001310,VAS_000310", unity, uw);

                    // Fills the receipt's model fields before the parent unit of work is
                    // committed.
                    AutoFillModelData(receiptinfo);
                    // Commits the parent unit of work, separate from the child units already
                    // committed per task.
                    uw.Commit();
            }

            // QC creation runs after the lock is released; its errors are only logged and do not
            // change the returned results.
            try
            {
                // lstallPTD is never null here, because the empty case returned inside the lock
                // block.
                if (lstallPTD.Any())
                {
                    var guids = lstallPTD.Select(n => n.GUID).ToList();
                    using (var scope = UnityTool.GetCreateChildContainer(wh))
                    {
                        var qcservce = scope.Resolve<ReceiptQcAppService>();
                        // Queries again in a new child scope and creates QC details only when at
                        // least one selected task has IS_GENERATE_QC "N" or null.
                        if (scope.Resolve<CrudRepositoryBase>().GetQueryableByQuery<putaway_task_detail>(q => q.RECEIPT_ID == receiptid && guids.Contains(q.GUID) && (q.IS_GENERATE_QC == "N" || q.IS_GENERATE_QC == null)).Any())
                        {
                            // The whole selected task list is passed, not only the tasks without
                            // QC.
                            qcservce.AutoCreatePutawayQcDetails(receiptid, lstallPTD);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the message as info and the full exception as an error.
                LogEx.LogInfo("上架后生成质检错误:" + ex.Message);
                LogEx.LogError(ex);
            }
            return ret;
        }

        /// <summary>
        /// 对某个入库收货单进行自动上架并且确认(仓内不要调用)
        /// </summary>
        public List<SyncResult> AutoPutawayAndConfirm(string receiptid, string lineids, IWmsWorkContext unity, WHConfigQueryDTO wh = null)
        {
            // Every early exit below returns a single "N" result for the receipt with an empty
            // warehouse and line id.
            var ret = new List<SyncResult>();
            var lastCallResult = string.Empty; //记录上一步调用的执行结果
            // Works in the work context passed by the caller instead of building its own from wh.
            UnitOfWork<scmwmsContext> uw = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var rp_putaway_detail = unity.Resolve<CrudRepository<putaway_detail>>();
            var rp_putaway_task_detail = unity.Resolve<CrudRepository<putaway_task_detail>>();
            var rp_receiptinfo = unity.Resolve<CrudRepository<receipt>>();
            var inboundfun = unity.Resolve<InboundFunction>();
            var inboundCommon = unity.Resolve<InboundCommonMethod>();
            var intfun = unity.Resolve<InboundFunction>();
            List<putaway_task_detail> lstallPTD = new List<putaway_task_detail>();
            var receiptDetailLineIds = new List<decimal>();
            List<decimal> ptdlinelist = new List<decimal>();
            var receiptmodel = rp_receiptinfo.GetByID(receiptid);
            // Unknown receipt id ends the call before any status check.
            if (receiptmodel == null)
            {
                ret.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = receiptid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("InboundInfoService_000170")
                });
                return ret;
            }
            //检查是否可以进行上架操作
            try
            {
                // CheckReceiptStatus throws when the receipt may not enter the putaway step; the
                // message becomes the "N" result.
                intfun.CheckReceiptStatus(unity, receiptid, ReceiptStep.Putaway);
            }
            catch (Exception ex)
            {
                ret.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = receiptid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = ex.Message
                });
                return ret;
            }
            var ll= new List<putaway_detail>();            
            if (!string.IsNullOrEmpty(lineids))
            {
                // Here lineids are receipt line numbers, e.g. "3,5" gives 3m and 5m; a non-numeric
                // token throws from Convert.ToInt32, outside any try in this method.
                receiptDetailLineIds = (from s in lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList() select new decimal(Convert.ToInt32(s))).ToList();
                // Only putaway details still New or Processing on those receipt lines are taken.
                ll = rp_putaway_detail.GetByQuery(d => d.RECEIPT_ID.Equals(receiptid) && receiptDetailLineIds.Contains((decimal)d.RECEIPT_LINE_ID) && (d.PT_STATUS_SC == PutawayStatus.New||d.PT_STATUS_SC== PutawayStatus.Processing), true);                              
            }
            else
            {
                // Unlike PutawayConfirm, an empty lineids is rejected rather than meaning all
                // lines.
                ret.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = receiptid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("InboundInfoService_000282")
                });
                return ret;                                
            }
            if (ll == null || ll.Count == 0)
            {                
                ret.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = receiptid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("InboundInfoService_000283")
                });
                return ret;
            }
            //开始上架确认（ 考虑到信息传输的准确性，故将inventory_detail,inventory_summary_new的数据更新放在交接单传输信息当中
            try
            {
                // Generates putaway tasks for the selected details in the caller's context; its
                // results are kept in task1 for the check near the end.
                var task1 = inboundfun.GeneratePutawayTask(new PutawayTaskInfo() { UnityContainer = unity, WH = wh, PutawayDetailList = ll, GenerateType = nameof(putaway_task_detail), IsGenerateTask = true, Receipt_Id = receiptid }, false);
                ret.AddRange(task1);
                inboundCommon.ReceiptOperationNew(receiptid, string.Empty, "BaseInfoService_000064", string.Empty, "InboundInfoService_000280", unity, uw);

                // Re-reads the tasks now in Processing for the same receipt lines, which picks up
                // those just generated.
                lstallPTD = rp_putaway_task_detail.GetByQuery(d => d.RECEIPT_ID.Equals(receiptid) && receiptDetailLineIds.Contains((decimal)d.RECEIPT_LINE_ID) && (d.PT_STATUS_SC == PutawayStatus.Processing), true);
                ptdlinelist = lstallPTD.Select(d=> d.PT_LINE_ID).ToList();
                // No Processing task adds an "N" result after the generation results and returns.
                if (lstallPTD == null || lstallPTD.Count == 0)
                {
                    ret.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = receiptid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("InboundInfoService_000284")
                    });
                    return ret;
                }
                var lstskus = lstallPTD.Select(s => s.SKU_ID).Distinct().ToList();

                List<SaveWHDelegate> myinblist = new List<SaveWHDelegate>();
                List<object> postObjects = new List<object>();
                List<IAsyncResult> taskList = new List<IAsyncResult>();
                foreach (var item in lstskus)
                {
                    var lstptd = lstallPTD.Where(w => w.SKU_ID == item).OrderByDescending(o => o.RECEIPT_ID + o.PT_LINE_ID.ToString()).ToList();
                    var td = new SaveWHDelegate(ExecutePutawayConfirm);
                    postObjects.Add(lstptd);
                    myinblist.Add(td);
                }
                // Replaces ret with the confirmation results, so generation results are no longer
                // returned unless an exception follows.
                ret = MultiTaskFactory.GetResult(CommonMethod.ThreadExecLimit<putaway_task_detail>(postObjects, true), (postObject, index) =>
                            {
                                return ExecutePutawayConfirm(postObject, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);
                            }, null);
                inboundfun.UpdateReceiptPTStatus(receiptmodel.RECEIPT_ID, wh);

                lastCallResult += inboundCommon.UpdateReceiptStatusAsync(receiptmodel.RECEIPT_ID, ReceiptStep.Putaway, wh, false);
                inboundCommon.ReceiptOperationNew(receiptid, string.Empty, "BaseInfoService_000064", string.Empty, "VAS_000310", unity, uw);
                // Commits the caller's unit of work, which holds the operation records and any
                // other changes made through it.
                uw.Commit();

                // Messages are sent only when at least one generation result was "Y".
                if (task1.Any(n => n.IS_OK == "Y"))
                {                    
                    // Captures this warehouse's context now, so the background task can restore it
                    // with SetTaskContext before resolving the current work context.
                    var task = new TaskContextWithWh(unity);
                    ScopedTask.Run(taskUnity =>
                    {
                        task.SetTaskContext();
                        var t_unity = Context.GetCurrentWorkContxt<IWmsWorkContext>();
                        SendPutawayTaskMessage(t_unity, receiptmodel.RECEIPT_ID);
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure after the status check is appended as an "N" result to whatever ret
                // held at that point.
                ret.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = receiptid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = ex.Message
                });
                return ret;
            }
            return ret;
        }               
    }
}
