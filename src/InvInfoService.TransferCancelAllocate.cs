/*
 * Cancels stock allocation on a transfer order, either for every pick-detail line of the order or
 * for the lines picked by GUID. Both public entry points check the order's status, group the
 * pick-detail lines by SKU, and pass each group to TransferSaveCancelAllocate through
 * MultiTaskFactory. The worker handles the lines of a group one at a time, each in its own child
 * container and database transaction, so a failing line rolls back only its own changes. The
 * callers then merge the per-line results, write an operation log with success and failure counts,
 * and call UpdateInvTransferStatus.
 */
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

using Newtonsoft.Json.Linq;

using Panda.DynamicWebApi.Attributes;
using Quantum.Applications.Business.Base;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.StandardLibExtensions;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Web.Extensions;
using Quantum.Framework;

using SCM.Contract.RoleManage;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Json;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.RequestParse;
using SCM.WMS7.Service.SD;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.RedisAccess;
using SCM.WMS7.DTO.Bus.Request.Inv.InvAdjustment;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, SCM.WMS7.Service.IService.IOutboundInfoService
    {
        #region 调拨分配取消分配功能
        /// <summary>
        /// 整单取消分配
        /// </summary>
        /// <param name="transferid"></param>
        /// <returns></returns>
        public List<SyncResult> TransferCancelAllocate(string transferid)
        {
            var __List = new List<SyncResult>();
            var unitycontainer = UnityTool.GetUnityContainer();
            var transferPickDetailRepository = unitycontainer.Resolve<CrudRepository<inv_transfer_pick_detail>>();
            var invFunction = unitycontainer.Resolve<InvFunction>();
            var commonMethod = unitycontainer.Resolve<InvCommonMethod>();
            var _unitOfWork = unitycontainer.Resolve<UnitOfWork<scmwmsContext>>();
            try
            {
                var wh = unitycontainer.Resolve<WHConfigQueryDTO>();
                // Any exception from this status check is caught below and returned as a single
                // failed result, so no line is touched.
                commonMethod.CheckInvTransferStatus(unitycontainer, transferid, InvTransferStatus.Allocated, true);
                #region 单据拆解
                // Only lines with a positive TRANSFER_QTY are taken. If there are none, listskuid
                // is empty, no worker runs, and the empty-result branch below reports VAS_000283.
                var listTransferPickDetail = transferPickDetailRepository.GetByQuery(q => q.TRANSFER_ID == transferid && q.TRANSFER_QTY > 0);
                List<string> listskuid = listTransferPickDetail.Select(s => s.SKU_ID).Distinct().ToList();
                #endregion
                //多线程
                #region 2022-09-05 多线程代码略做修改，之前处理方式，拆解组合同时操作同一skuid明细的数据，到时会有并发异常
                List<SaveDelegate> listdel = new List<SaveDelegate>();
                List<object> saveObj = new List<object>();
                List<IAsyncResult> _result = new List<IAsyncResult>();
                foreach (var item in listskuid)
                {
                    var objdatalist = listTransferPickDetail.Where(w => w.SKU_ID == item).OrderByDescending(o => o.TRANSFER_ID + o.LINE_ID.ToString()).ToList();
                    SaveDelegate saveDel = TransferSaveCancelAllocate;
                    // Each entry is a List<inv_transfer_pick_detail> stored as object. The worker
                    // casts it back with `as`, so entries must keep exactly this type.
                    saveObj.Add(objdatalist);
                    listdel.Add(saveDel);
                }
                #endregion
                var getList = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<inv_transfer_pick_detail>(saveObj), (d, p) =>
                {
                    // The lambda ignores its second argument. The login user and session id are
                    // passed on so the worker thread can set its own session before touching data.
                    return TransferSaveCancelAllocate(d, loginUser, userssid, wh);
                });
                // An empty result means there was nothing to cancel. It is turned into one failure
                // row so the caller never gets an empty list.
                if (getList.Count == 0)
                {
                    getList.Add(new SyncResult { WH_ID = "", DATA_ID = transferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000283") });
                }

                __List = getList;

                // The counts of "Y" and "N" rows drive the logged status. For example, 3 cancelled
                // lines and 1 failure give counts (3, 1).
                OperationStatus operationstatus = CommonMethod.ConvertOperationStatus(__List.Where(w => w.IS_OK == "Y").Count(), __List.Where(w => w.IS_OK == "N").Count());

                _operationLogProcessor.UdfLog(new UdfOperationInfo
                {
                    BussnessId = transferid,
                    OperationModule = OperationModule.TRANSFER,
                    Status = operationstatus,
                    IsCommit = true,
                    OperationLog = string.Format("#整单取消分配##成功#:{0}#失败#:{1}", __List.Where(w => w.IS_OK == "Y").Count(), __List.Where(w => w.IS_OK == "N").Count())
                });
                // This runs after all groups finish, even when some lines failed. A non-empty
                // message is a failure and is added as one more "N" row rather than replacing the
                // per-line results.
                var _msg = invFunction.UpdateInvTransferStatus(transferid, InvTransferStatus.Allocated);
                if (!string.IsNullOrEmpty(_msg))
                {
                    __List.Add(new SyncResult { WH_ID = "", DATA_ID = transferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + _msg });

                }
                
            }
            catch (Exception ex)
            {
                // If the exception comes after the merged results were assigned, those rows are
                // kept and this error row is added after them. Otherwise this is the only row.
                __List.Add(new SyncResult { WH_ID = "", DATA_ID = transferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000285") + ":" + ex.Message });

            }

            return __List;
        }
        /// <summary>
        /// 明细取消分配
        /// </summary>
        /// <param name="transferid">单据号</param>
        /// <param name="lineids">操作的组合明细行</param>
        /// <param name="guids">操作的明细行的GUID</param>
        /// <returns></returns>
        public List<SyncResult> TransferCancelDetailAllocate(string transferid, string lineids, string guids)
        {
            var __List = new List<SyncResult>();
            var unitycontainer = UnityTool.GetUnityContainer();
            var transferPickDetailRepository = unitycontainer.Resolve<CrudRepository<inv_transfer_pick_detail>>();
            var invFunction = unitycontainer.Resolve<InvFunction>();
            var commonMethod = unitycontainer.Resolve<InvCommonMethod>();
            var _unitOfWork = unitycontainer.Resolve<UnitOfWork<scmwmsContext>>();
            // The split runs before the try block, so a null guids throws to the caller instead of
            // giving a result row. Empty parts are dropped: "a,,b," gives [a, b].
            var listKey = guids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            try
            {
                var wh = unitycontainer.Resolve<WHConfigQueryDTO>();
                commonMethod.CheckInvTransferStatus(unitycontainer, transferid, InvTransferStatus.Allocated, true);
                #region 单据拆解
                // Lines are chosen only by GUID and a positive quantity. The same empty-result
                // rule as the whole-order method applies when no GUID matches.
                var listTransferPickDetail = transferPickDetailRepository.GetByQuery(q => listKey.Contains(q.GUID) && q.TRANSFER_QTY > 0);
                List<string> listskuid = listTransferPickDetail.Select(s => s.SKU_ID).Distinct().ToList();
                #endregion
                //多线程（SKUID为维度处理）
                #region 2022-09-05 多线程代码略做修改，之前处理方式，拆解组合同时操作同一skuid明细的数据，到时会有并发异常
                List<SaveDelegate> listdel = new List<SaveDelegate>();
                List<object> saveObj = new List<object>();
                List<IAsyncResult> _result = new List<IAsyncResult>();
                foreach (var item in listskuid)
                {
                    var objdatalist = listTransferPickDetail.Where(w => w.SKU_ID == item).OrderByDescending(o => o.TRANSFER_ID + o.LINE_ID.ToString()).ToList();
                    SaveDelegate saveDel = TransferSaveCancelAllocate;
                    saveObj.Add(objdatalist);
                    listdel.Add(saveDel);
                }

                // The grouping, thread limit and merging of results work the same way as in
                // TransferCancelAllocate.
                var getList = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<inv_transfer_pick_detail>(saveObj),(d, p) =>
                {
                    return TransferSaveCancelAllocate(d, loginUser, userssid, wh);
                });


                if (getList.Count == 0)
                {
                    getList.Add(new SyncResult { WH_ID = "", DATA_ID = transferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000283") });
                }

                __List = getList;

                OperationStatus operationstatus = CommonMethod.ConvertOperationStatus(__List.Where(w => w.IS_OK == "Y").Count(), __List.Where(w => w.IS_OK == "N").Count());

                _operationLogProcessor.UdfLog(new UdfOperationInfo
                {
                    BussnessId = transferid,
                    OperationModule = OperationModule.TRANSFER,
                    Status = operationstatus,
                    IsCommit = true,
                    OperationLog = string.Format("#明细取消分配##成功#:{0}#失败#:{1}", __List.Where(w => w.IS_OK == "Y").Count(), __List.Where(w => w.IS_OK == "N").Count())
                });
                var _msg = invFunction.UpdateInvTransferStatus(transferid, InvTransferStatus.Allocated);
                if (!string.IsNullOrEmpty(_msg))
                {
                    __List.Add(new SyncResult { WH_ID = "", DATA_ID = transferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + _msg });

                }
                #endregion
            }
            catch (Exception ex)
            {
                // The flow matches the whole-order method, but this failure uses its own message
                // key.
                __List.Add(new SyncResult { WH_ID = "", DATA_ID = transferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InvInfoService_000480") + ":" + ex.Message });

            }

            return __List;
        }

        /// <summary>
        /// 取消分配保存方法
        /// </summary>
        /// <param name="obj">操作实体类型的DYNAMIC</param>
        /// <param name="loginUser">登录用户信息</param>
        /// <returns></returns>
        public List<SyncResult> TransferSaveCancelAllocate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null)
        {
            var __List = new List<SyncResult>();
            // If obj is not that list type, the cast gives null and the loop below throws before
            // any line is processed.
            var _transferPickDetailist = obj as List<inv_transfer_pick_detail>;
            #region 设置用户会话
            // The session is set on the thread that runs this method, because it may be a worker
            // thread with no user context of its own.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            #endregion
            foreach (var item in _transferPickDetailist)
            {
                // Each line gets a new child container, so the unit of work and services resolved
                // from it are not shared with other lines or threads.
                using (var childContainer = UnityTool.GetCreateChildContainer(ref wh))
                {
                    var unitycontainer = childContainer.WorkContext as IWmsWorkContext;
                    #region 遍历中创建容器重新获取UOW或服务，避免冲突
                    var invFunction = unitycontainer.Resolve<InvFunction>();
                    var _unitOfWork = unitycontainer.Resolve<UnitOfWork<scmwmsContext>>();
                    #endregion
                    // The transaction is opened on this line's own unit of work, so a commit or
                    // rollback covers only this one pick-detail line.
                    var invTransactionTran = _unitOfWork.DataContext.Database.BeginTransaction();
                    try
                    {
                        invFunction.ExecuteTransferCancelAllocate(unitycontainer, _unitOfWork, item, loginUser.UserID);
                        // Pending changes are saved through the unit of work first and the
                        // database transaction is committed second. Swapping the two would commit
                        // before anything was written.
                        _unitOfWork.Commit(true);
                        invTransactionTran.Commit();
                        // Each success row carries the line's warehouse, order and line number, so
                        // the caller can match results to lines.
                        __List.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception ex)
                    {
                        // The rollback undoes only this line. The loop goes on to the next line,
                        // so one bad line does not stop the rest of its SKU group.
                        invTransactionTran.Rollback();
                        __List.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = ex.Message });
                    }
                    finally
                    {
                        // The transaction is disposed whether it was committed or rolled back,
                        // before the child container is disposed.
                        invTransactionTran.Dispose();
                    }
                }
            }
            // Returns one row per pick-detail line in the group, in the order the caller sorted
            // them.
            return __List;
        }

        #endregion
    }
}
