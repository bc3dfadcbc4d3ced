/*
 * Allocates inventory to the detail lines of a transfer order, either every open line or only a
 * chosen set of line ids. Both entry methods check the order's status, load the lines that still
 * have unallocated quantity, and group them by SKU into one list per SKU. They hand those lists to
 * CommonMethod.ThreadExecLimit and merge the returned result lists. They then update the order
 * status according to whether any result failed. OtransferSaveAllocate takes one such list and
 * allocates each line in its own child container and database transaction, then logs the business
 * messages in a background task.
 */
using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.Service.DI;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Task;
using Quantum.FrameWorkCore.WebApp;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Inv;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, SCM.WMS7.Service.IService.IOutboundInfoService
    {
        /// <summary>
        /// 按照订单分配库存
        /// </summary>
        /// <param name="otransferid"></param>
        public List<DTO.Other.SyncResult> OtransferAllocate(string otransferid, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            var result = new List<DTO.Other.SyncResult>();
            // wh is passed by ref, so the container lookup may fill or replace the caller's
            // warehouse config, and later calls in this method use that value.
            IWmsWorkContext workContext = UnityTool.GetUnityContainer(ref wh);
            var invOutbound_detailDao = workContext.Resolve<CrudRepository<inv_otransfer_detail>>();
            var invFun = workContext.Resolve<InvFunction>();
            var invCommon = workContext.Resolve<InvCommonMethod>();

            var unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
            try
            {

                // The status check runs before any line is loaded; if it throws, the catch block
                // turns it into a single failed result and no allocation happens.
                invCommon.CheckInvOTransferStatus(workContext, otransferid,
                    InvOtransferStatus.Allocated);
                // A line is loaded only while allocated < ordered − confirmed; for example, with
                // qty 10 and confirmed 3, allocated 5 qualifies but allocated 7 does not, so fully
                // allocated lines are never allocated twice.
                var invOtransferDetails = invOutbound_detailDao
                    .GetByQuery(
                        o => o.OTRANSFER_ID == otransferid && o.OTRANSFER_ALLOCATED_QTY <
                             (o.OTRANSFER_QTY - o.OTRANSFER_CONFIRM_QTY), true).ToList();

                // Grouping by SKU gives one work item per distinct SKU, so lines for the same SKU
                // stay in one list and are processed one after another rather than in parallel.
                var skus = invOtransferDetails.Select(s => s.SKU_ID).Distinct().ToList();

                var task = new List<SaveDelegate>();
                var tasklist = new List<object>();

                var asynclist = new List<IAsyncResult>();

                foreach (var item in skus)
                {
                    var lineList = invOtransferDetails.Where(w => w.SKU_ID == item)
                        .OrderByDescending(o => o.OTRANSFER_ID + o.LINE_ID.ToString()).ToList();
                    var d = new SaveDelegate(OtransferSaveAllocate);
                    tasklist.Add(lineList);
                    task.Add(d);
                }

                // Each work item's result is cast to a list of SyncResult and merged into one
                // list; the earlier empty list is replaced here.
                result = MultiTaskFactory.GetResult(
                    CommonMethod.ThreadExecLimit<inv_otransfer_detail>(tasklist, true), (o, i) =>
                    {
                        return o as List<DTO.Other.SyncResult>;
                    });


                // No result means no line qualified. A failed entry is added so the status update
                // below receives false and the caller sees a message.
                if (result.Count == 0)
                {
                    result.Add(new DTO.Other.SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = otransferid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000283") /* Lan.VAS_000283 */
                    });
                }

                // The last argument is true only when no result has IS_OK "N". A non-empty return
                // string is treated as an error text and appended as an extra failed entry.
                var lastDal = invFun.UpdateInvOtransferStatus(otransferid,
                    InvOtransferStatus.Allocated, false, result.FirstOrDefault(f => f.IS_OK == "N") == null, wh);

                if (!string.IsNullOrEmpty(lastDal))
                {
                    result.Add(new DTO.Other.SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = otransferid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000273") /* Lan.VAS_000273 */ + "," +
                            C.R("VAS_000274") /* Lan.VAS_000274 */ + ":" + lastDal
                    });
                }


            }
            catch (Exception ex)
            {
                // Any exception in the steps above ends up as one failed order-level entry.
                // Per-line results already in the list are kept.
                result.Add(new DTO.Other.SyncResult
                {
                    WH_ID = "",
                    DATA_ID = otransferid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000277") /* Lan.VAS_000277 */ + ":" +
                        ex.Message
                });
            }

            return result;
        }

        /// <summary>
        /// 按照订单分配库存（官方移库单按明细分配）
        /// </summary>
        /// <param name="otransferid"></param>
        public List<DTO.Other.SyncResult> OtransferDetailAllocate(string otransferid, string lineids,
            SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            var result = new List<DTO.Other.SyncResult>();
            IWmsWorkContext workContext = UnityTool.GetUnityContainer(ref wh);
            var invOutbound_detailDao = workContext.Resolve<CrudRepository<inv_otransfer_detail>>();
            var invFun = workContext.Resolve<InvFunction>();
            var invCommon = workContext.Resolve<InvCommonMethod>();
            var orderInterceptionManager = workContext.Resolve<SCM.WMS7.Service.Common.OrderInterception.IOrderInterceptionManager>();
            var invOtransferProcessDataProvide = workContext.Resolve<SCM.WMS7.Service.Common.OrderInterception.Provide.IInvOtransferProcessDataProvide>();
            orderInterceptionManager.Init(SCM.WMS7.DTO.Enum.Module.INVOTRANSFER);
            orderInterceptionManager.SetProvide(invOtransferProcessDataProvide);

            var unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
            // Ids are split on commas with empty entries dropped, so "3,,5" gives [3, 5]. This
            // parse runs before the try block, so a non-numeric id throws to the caller instead of
            // becoming a failed result.
            var listKey = lineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList()
                .Select(s => decimal.Parse(s)).ToList();
            try
            {
                /*移库的时候检测是否有关联其他任务正在拣货，
                  因为移库暂用工作中的波次，正在拣货的移库任务拣货互相竞争*/
                CheckWavePickTaskDoing(workContext);

                invCommon.CheckInvOTransferStatus(workContext, otransferid,
                    InvOtransferStatus.Allocated);

                // Same open-quantity filter as the whole-order method, further limited to the
                // requested line ids; ids that don't exist or are already fully allocated are
                // silently skipped.
                var invOtransferDetails = invOutbound_detailDao
                    .GetByQuery(
                        q => q.OTRANSFER_ID == otransferid && listKey.Contains(q.LINE_ID) && q.OTRANSFER_ALLOCATED_QTY <
                             (q.OTRANSFER_QTY - q.OTRANSFER_CONFIRM_QTY), true).ToList();
                // The provider gets the filtered lines before Intercept is called, so interception
                // sees exactly the lines about to be allocated; an interception exception lands in
                // the catch below.
                invOtransferProcessDataProvide.SetProcessData(invOtransferDetails);
                orderInterceptionManager.Intercept(otransferid);

                var skus = invOtransferDetails.Select(s => s.SKU_ID).Distinct().ToList();

                var task = new List<SaveDelegate>();
                var tasklist = new List<object>();

                var asynclist = new List<IAsyncResult>();

                foreach (var item in skus)
                {
                    var lineList = invOtransferDetails.Where(w => w.SKU_ID == item)
                        .OrderByDescending(o => o.OTRANSFER_ID + o.LINE_ID.ToString()).ToList();
                    var d = new SaveDelegate(OtransferSaveAllocate);
                    tasklist.Add(lineList);
                    task.Add(d);
                }

                // Results are merged as in the whole-order method: one list per SKU work item,
                // combined into one.
                result = MultiTaskFactory.GetResult(
                    CommonMethod.ThreadExecLimit<inv_otransfer_detail>(tasklist, true), (o, i) =>
                    {
                        return o as List<DTO.Other.SyncResult>;
                    });


                // An empty result becomes one failed entry, which in turn makes the status update
                // below receive false.
                if (result.Count == 0)
                {
                    result.Add(new DTO.Other.SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = otransferid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("InvInfoService_000394!") /* Lan.InvInfoService_000394! */
                    });
                }

                var lastDal = invFun.UpdateInvOtransferStatus(otransferid,
                    InvOtransferStatus.Allocated, false, result.FirstOrDefault(f => f.IS_OK == "N") == null);

                if (!string.IsNullOrEmpty(lastDal))
                {
                    result.Add(new DTO.Other.SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = otransferid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000273") /* Lan.VAS_000273 */ + "," +
                            C.R("VAS_000274") /* Lan.VAS_000274 */ + ":" + lastDal
                    });
                }
            }
            catch (Exception ex)
            {
                result.Add(new DTO.Other.SyncResult
                {
                    WH_ID = "",
                    DATA_ID = otransferid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000277") /* Lan.VAS_000277 */ + ":" +
                        ex.Message
                });
            }

            return result;
        }


        /// <summary>
        /// Allocates every line in obj one at a time and returns one Y or N result per line, with
        /// the failure message taken from the exception.
        /// </summary>
        public List<DTO.Other.SyncResult> OtransferSaveAllocate(object obj,
            Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid,
            SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            var result = new List<DTO.Other.SyncResult>();
            // obj must be a List of inv_otransfer_detail; any other type leaves subLines null and
            // the loop throws.
            var subLines = obj as List<inv_otransfer_detail>;
            // Called once, before any line is processed, so that it precedes all per-line work and
            // logging.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            foreach (var item in subLines)
            {
                // A fresh child container per line gives each line its own unit of work. A failure
                // rolls back only that line, and lines committed earlier stay committed.
                using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                {
                    var workContext = scope.WorkContext as IWmsWorkContext;
                    var dicLogBusinessList = new Dictionary<string, List<string>>(); //日志记录
                    var invFunction = workContext.Resolve<InvFunction>();
                    var unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
                    // A line without a TRANSACTION_ID gets a generated id with its line id
                    // appended, for example "<id>-3", so log entries for different lines don't
                    // share a key.
                    var transactionId = string.IsNullOrEmpty(item.TRANSACTION_ID)
                        ? Quantum.FrameWorkCore.Log.LogEx.GetTransactionId() + "-" +
                          item.LINE_ID.ToString()
                        : item.TRANSACTION_ID;

                    // The entry is created before allocation so ExecuteOtransferAllocate can
                    // append log messages under this transaction id.
                    dicLogBusinessList.Add(transactionId, new List<string>());
                    var trans = unitOfWork.DataContext.Database.BeginTransaction();
                    try
                    {
                        invFunction.ExecuteOtransferAllocate(workContext, unitOfWork, item, loginUser.UserID, wh,
                            dicLogBusinessList, transactionId);

                        // The unit of work saves its changes first, inside the open database
                        // transaction, and only then is the transaction committed. If either step
                        // throws, the catch rolls both back.
                        unitOfWork.Commit(true);
                        trans.Commit();


                        result.Add(new DTO.Other.SyncResult
                        {
                            WH_ID = item.WH_ID,
                            DATA_ID = item.OTRANSFER_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "Y",
                            ERROR_MSG = ""
                        });

                        // If the allocation recorded no log message, a fallback message is added
                        // so the successful line still leaves a log entry.
                        if (!dicLogBusinessList[transactionId].Any())
                        {
                            dicLogBusinessList[transactionId].Add(C.R("没有备货明细暂用库存"));
                        }
                    }
                    catch (Exception ex)
                    {
                        // After rollback, the line is reported as failed and the loop goes on to
                        // the next line instead of stopping.
                        trans.Rollback();

                        result.Add(new DTO.Other.SyncResult
                        {
                            WH_ID = item.WH_ID,
                            DATA_ID = item.OTRANSFER_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                    }
                    finally
                    {
                        // Disposed on both paths so the connection is released before the child
                        // container scope ends.
                        trans.Dispose();
                    }

                    // Logging runs in a background task for both successful and failed lines, so a
                    // slow log write doesn't delay the next line.
                    MultiTaskFactory.RunTask(() =>
                    {
                        CommonMethod.LogBusiness(dicLogBusinessList, UserContext.GetLoginUser(),
                            UserContext.GetUserSessionID());
                    });
                }
            }

            // The list holds one entry per input line, in input order; an empty input list gives
            // an empty result.
            return result;
        }
    }
}
