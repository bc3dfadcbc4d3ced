/*
 * Confirms or cancels picking for a VAS order. Both operations split the selected pick-detail rows
 * into one list per SKU and hand each list to a delegate that is run as a separate task. The
 * SyncResult records the tasks return are merged into one list. SavePickConfirm handles each row
 * in its own child work context and database transaction, so a failing row records an "N" result
 * while the other rows still go through. DetailCancelPick checks that the order is in picked
 * status, runs CancelPickCommon, then uses Commit to reload the details, update the header status
 * and write an operation log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Panda.DynamicWebApi;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.Framework.Core.WorkContextFramework;
using Quantum.Framework.WebApp.Attributes;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration;
using SCM.Contract.TMS7;
using SCM.Contract.WMS7.DTO.SearchInput;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EapiService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.HU;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.VAS;

namespace SCM.WMS7.Service
{
    public partial class VasOrderService : BaseVasService, IVasOrderService
    {
        /// <summary>
        /// 确认拣货
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <returns></returns>
        public List<SyncResult> ComfirmPickCommon(string vasOrderId, List<string> listGuids = null, WHConfigQueryDTO wh = null)
        {
            var resList = new List<SyncResult>();
            //获取委托单头信息
            var vasOrderInfo = GetVasOrderById(vasOrderId);
            //获取委托单拣货信息
            var checkQS1 = listGuids == null || listGuids.Count <= 0
               ? _repo.GetByQuery<vas_pick_detail>(q => q.VAS_ORDER_ID == vasOrderId && q.ALLOCATED_QTY > 0)
                : _repo.GetByQuery<vas_pick_detail>(q => listGuids.Contains(q.VAS_PICK_GUID) && q.ALLOCATED_QTY > 0);
            // Without GUIDs, the query takes every row of the order with ALLOCATED_QTY above zero.
            // With GUIDs, it takes only the listed rows, and vasOrderId does not filter them. If
            // no row matches, one "N" result for the order is returned and no task is started.
            if (checkQS1==null || checkQS1.Count <= 0)
            {
                resList.Add(new SyncResult
                {
                    DATA_ID = vasOrderId,
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000290")
                });
                return resList;
            }
            // Creates one task per distinct SKU. For example, three rows for SKU A and one for SKU
            // B give two tasks, and the three A rows run one after another within their task.
            var listSkus = checkQS1.Select(s => s.SKU_ID).Distinct().ToList();
            var listSaveDelegates = new List<SaveDelegate>();
            var listParameter = new List<object>();
            var listResult = new List<IAsyncResult>();
            foreach (var skuItem in listSkus)
            {
                var parameterValue = checkQS1.Where(w=>w.SKU_ID== skuItem).OrderByDescending(o => o.VAS_ORDER_ID + o.LINE_ID.ToString()).ToList();
                SaveDelegate saveDelegate = SavePickConfirm;
                // The parameter and its delegate are appended together, so each delegate's row
                // list sits at the same index in listParameter.
                listParameter.Add(parameterValue);
                listSaveDelegates.Add(saveDelegate);
            }
            //多线程
            var taskResList = listSaveDelegates.CreateTasks(listParameter, true);
            // Each task's return value is cast to IEnumerable<SyncResult>, and GetResult combines
            // these into the list returned to the caller.
            resList = MultiTaskFactory.GetResult(taskResList,
                 (value, index) =>
                 {
                     return value as IEnumerable<SyncResult>;
                 });
            return resList;
        }
        /// <summary>
        /// Runs as the body of a per-SKU task. obj must be the List&lt;vas_pick_detail&gt; built in
        /// ComfirmPickCommon. The login user is set logically before the loop so that code running
        /// on the task thread sees the caller's identity.
        /// </summary>
        public List<SyncResult> SavePickConfirm(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null)
        {
            var resList = new List<SyncResult>();
            var parameterValue = obj as List<vas_pick_detail>;
            //单个处理
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            foreach (var item in parameterValue)
            {
                // A new child container is created for every row, so its repositories and unit of
                // work are not shared with other rows or tasks.
                using (var workContextScope = UnityTool.GetCreateChildContainer(ref wh))
                {
                    var workContext = (IWmsWorkContext)workContextScope.WorkContext;
                    var vasOrderReop = workContext.Resolve<CrudRepository<vas_order>>();
                    var vasOrderDetailReop = workContext.Resolve<CrudRepository<vas_order_detail>>();
                    var vasPickDetailReop = workContext.Resolve<CrudRepository<vas_pick_detail>>();
                    var invCommonMethod = workContext.Resolve<InvCommonMethod>();
                    var invrecord = workContext.Resolve<InvTransRecord>();
                    var unitOfWork = workContext.Resolve<WMSUnitOfWork>();

                    // The ReadCommitted transaction is opened on the same DataContext that the
                    // unit of work uses, before ExecuteVasPickConfirm runs, so the row's writes
                    // happen inside it.
                    var tran = unitOfWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                    try
                    {
                        ExecuteVasPickConfirm(workContext, unitOfWork, item, loginUser.UserID, wh);
                        // The unit of work is committed while the transaction is still open, and
                        // only then is the transaction committed. A row counts as "Y" only after
                        // both calls succeed.
                        unitOfWork.Commit();
                        tran.Commit();
                        resList.Add(new SyncResult
                        {
                            WH_ID = item.WH_ID,
                            DATA_ID = item.VAS_ORDER_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "Y",
                            ERROR_MSG = ""
                        });
                    }
                    catch (Exception ex)
                    {
                        // Rollback has its own try block, so a rollback failure is only logged and
                        // the result still carries the original exception's message.
                        try
                        {
                            tran.Rollback();
                        }
                        catch (Exception e1)
                        {
                            LogEx.LogError(e1);
                        }
                        LogEx.LogError(ex);
                        resList.Add(new SyncResult
                        {
                            WH_ID = item.WH_ID,
                            DATA_ID = item.VAS_ORDER_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                    }
                    finally
                    {
                        // Disposing in finally releases the transaction on both the success path
                        // and the failure path.
                        tran.Dispose();
                    }
                }
            }
            return resList;
        }

        /// <summary>
        /// 委托单取消拣货
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <returns></returns>
        public List<SyncResult> DetailCancelPick(string vasOrderId, List<string> listGuids)
        {
            // Any exception thrown before or around Commit is caught below and turned into a
            // single "N" result, so the caller always gets a list back.
            var ResList = new List<SyncResult>();
            try
            {
                GetVasOrderById(vasOrderId);
                // Init and the status check run before anything is cancelled. If the order is not
                // in Picked status, CheckVasOrderStatus is expected to throw, and no row is
                // touched.
                Init(vasOrderId);
                CheckVasOrderStatus(vasOrderId, VasStatus.Picked);
                var result = CancelPickCommon(vasOrderId, listGuids);
                ResList.AddRange(result);
                // Adds an explicit "no data" failure when the merged task results are empty, so
                // the caller always receives at least one row.
                if (ResList.Count==0)
                {
                    ResList.Add(new SyncResult
                    {
                        DATA_ID = vasOrderId,
                        IS_OK = "N",
                        ERROR_MSG = C.R("无数据")
                    });
                }
                // Commit runs the lambda and reports a failure through realResult instead of
                // throwing. A non-empty realResult is appended below as an extra "N" row.
                Commit(() => {
                    var detailsAllNew = GetVasOrderDetails(vasOrderId);
                    // The per-SKU tasks wrote through their own contexts, so the details are
                    // reloaded to pick up those changes before any sums or status are derived.
                    detailsAllNew.ForEach(d => { _repo.Reload(d); });
                    var vasAllocated = detailsAllNew.Sum(p => p.VAS_ALLOCATED_QTY);
                    var vasPicked = detailsAllNew.Sum(p => p.VAS_PICKED_QTY);
                    var vasVasedQty = detailsAllNew.Sum(p => p.VASED_QTY);
                    var vasPlanQty = detailsAllNew.Sum(p => p.VAS_QTY);
                    //更新头表状态
                    UpdateOrderStatus(VasStatus.Picked, false);// 拣货状态
                                                               //记录日志
                    var operationStatus = CommonMethod.ConvertOperationStatus(ResList.Where(w => w.IS_OK == "Y").Count(),
                        ResList.Where(w => w.IS_OK == "N").Count());
                    // The log text counts "Y" and "N" results. For example, three successes and
                    // one failure give "#VAS_000292#:3,#VAS_000276#1". The "no data" row added
                    // above counts as an "N".
                    _operationLogProcessor.UdfLog(new UdfOperationInfo()
                    {
                        BussnessId = vasOrderId,
                        OperationModule = OperationModule.VAS,
                        Status = operationStatus,
                        OperationLog = string.Format("#VAS_000292#:{0},#VAS_000276#{1}",
                         ResList.Where(w => w.IS_OK == "Y").Count(),
                         ResList.Where(w => w.IS_OK == "N").Count())
                    });
                }, out string realResult);
                if (!string.IsNullOrEmpty(realResult))
                {
                    ResList.Add(new SyncResult
                    {
                        DATA_ID = vasOrderId,
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + realResult
                    });
                }
            }
            catch (Exception ex)
            {
                // VAS_000288 is put in front of the exception message to mark that the whole
                // cancellation attempt failed, as opposed to a single row.
                ResList.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = vasOrderId,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = (C.R("VAS_000288") + ":" + ex.Message)
                });
            }
            return ResList;
        }
        /// <summary>
        /// 委托单取消拣货
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <returns></returns>
        private List<SyncResult> CancelPickCommon(string vasOrderId, List<string> listGuids)
        {
            // Follows the same fan-out pattern as ComfirmPickCommon. Here the selected rows must
            // have status Picked and a positive PICKED_QTY.
            var resList = new List<SyncResult>();
            //获取委托单拣货信息
            var checkQS1 = listGuids == null || listGuids.Count <= 0
              ? _repo.GetByQuery<vas_pick_detail>(q => q.VAS_ORDER_ID == vasOrderId && q.VAS_STATUS_SC == VasStatus.Picked && q.PICKED_QTY > 0)
               : _repo.GetByQuery<vas_pick_detail>(q => listGuids.Contains(q.VAS_PICK_GUID) && q.VAS_STATUS_SC == VasStatus.Picked && q.PICKED_QTY > 0);
            // With no matching rows, a VAS_000293 failure is returned and no task is started.
            // DetailCancelPick then still runs its Commit step.
            if (checkQS1 == null || checkQS1.Count <= 0)
            {
                resList.Add(new SyncResult
                {
                    DATA_ID = vasOrderId,
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000293")
                });
                return resList;
            }
            var listSkus = checkQS1.Select(s => s.SKU_ID).Distinct().ToList();
            var listSaveDelegates = new List<SaveDelegate>();
            var listParameter = new List<object>();
            var listResult = new List<IAsyncResult>();
            foreach (var skuItem in listSkus)
            {
                var parameterValue = checkQS1.Where(w => w.SKU_ID == skuItem).OrderByDescending(o => o.VAS_ORDER_ID + o.LINE_ID.ToString()).ToList();
                // SaveCancelPickConfirm receives each per-SKU row list. Its results are merged
                // below in the same way as for confirmation.
                SaveDelegate saveDelegate = SaveCancelPickConfirm;
                listParameter.Add(parameterValue);
                listSaveDelegates.Add(saveDelegate);
            }
            //多线程
            var taskResList = listSaveDelegates.CreateTasks(listParameter, true);
            resList = MultiTaskFactory.GetResult(taskResList,
                 (value, index) =>
                 {
                     return value as IEnumerable<SyncResult>;
                 });
            return resList;
        }

    }
}
