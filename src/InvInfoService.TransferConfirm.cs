/*
 * Confirms inventory transfer pick lines, either every pending line of one transfer or a chosen
 * set picked by GUID, and reports a SyncResult row per line. Both public entry points resolve
 * their helpers from the Unity container and group the pick details by SKU. Each SKU's list goes
 * to CommonMethod.ThreadExecLimit and then MultiTaskFactory.GetResult, whose callback runs
 * TransferSaveConfirm. TransferSaveConfirm confirms the lines of one list one at a time, each in
 * its own child container, under a lock keyed on transfer and line, and inside its own database
 * transaction, so one failed line does not undo the others. After the batch, the entry points
 * write an operation log with success and failure counts and then ask InvFunction to set the
 * transfer's status to Confirmed.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Confirms the pick details of the given transfer whose TRANSFER_STATUS_SC equals 10. The
        /// returned list holds one row per processed line, plus transfer-level failure rows when
        /// nothing was processed, when the status update returns an error, or when an exception
        /// escapes.
        /// </summary>
        public List<SyncResult> TransferConfirm(string transferid)
        {
            var result = new List<SyncResult>();//返回前端的数据
            var unityContainer = UnityTool.GetUnityContainer();
            CrudRepository<inv_transfer_pick_detail> inv_transfer_pick_detail_Repository = unityContainer.Resolve<CrudRepository<inv_transfer_pick_detail>>();
            var invFunction = unityContainer.Resolve<Inv.InvFunction>();
            var invCommonMethod = unityContainer.Resolve<Inv.InvCommonMethod>();
            //上下文对象
            var uow = unityContainer.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();

            try
            {
                var wh = unityContainer.Resolve<RoleManage.DTO.WHConfigQueryDTO>();

                #region 校验
                // Runs before any line is touched; an exception thrown here skips the whole batch
                // and ends in the catch block as a single failure row.
                invCommonMethod.CheckInvTransferStatus(unityContainer, transferid, InvTransferStatus.Confirmed, false);
                #endregion

                #region 批量更新
                // Only lines with status code 10 are selected; if none match, skulist is empty and
                // the empty-result row below is added.
                var inv_transfer_pick_details = inv_transfer_pick_detail_Repository.GetByQuery(q => q.TRANSFER_ID == transferid && q.TRANSFER_STATUS_SC == 10);

                //查询货品，以这些货品分类每个线程处理自己的
                var skulist = inv_transfer_pick_details.Select(s => s.SKU_ID).Distinct().ToList();

                List<SaveDelegate> operationList = new List<SaveDelegate>();
                List<object> models = new List<object>();
                List<IAsyncResult> taskResult = new List<IAsyncResult>();
                foreach (var item in skulist)
                {
                    var list = inv_transfer_pick_details.Where(w => w.SKU_ID == item).OrderByDescending(o => o.TRANSFER_ID + o.LINE_ID).ToList();

                    SaveDelegate asyncExec = TransferSaveConfirm;
                    models.Add(list);
                    operationList.Add(asyncExec);
                }

                // 线程数量限制
                var evl = CommonMethod.ThreadExecLimit<inv_transfer_pick_detail>(models, true);
                //获取结果
                result = MultiTaskFactory.GetResult(evl, (object item, int index) =>
                {
                    // The login user and session id are read here and passed along so
                    // TransferSaveConfirm can apply them through SetLogicalLoginUser before it
                    // processes its list; the same wh object goes to every call.
                    return TransferSaveConfirm(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);
                });
                // No rows means no line was processed, for example when no pick details matched,
                // so a single failure row keyed on the transfer is returned instead of an empty
                // list.
                if (result.Count == 0)
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = transferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000283") });
                }

                #region 保存日志
                // The status comes from the counts of "Y" and "N" rows, the same counts written
                // into the log text.
                var status = CommonMethod.ConvertOperationStatus(result.Where(w => w.IS_OK == "Y").Count(), result.Where(w => w.IS_OK == "N").Count());
                _operationLogProcessor.UdfLog(new UdfOperationInfo()
                {
                    BussnessId = transferid,
                    OperationModule = OperationModule.TRANSFER,
                    Status = status,
                    IsCommit = true,
                    OperationLog = $"#整单确认##成功#:{result.Where(w => w.IS_OK == "Y").Count()}#失败#:{result.Where(w => w.IS_OK == "N").Count()}"
                });
                #endregion

                // Runs even when some lines failed; a non-empty returned string counts as an error
                // and is appended as an extra failure row, while the per-line rows are kept.
                var error_msg = invFunction.UpdateInvTransferStatus(transferid, InvTransferStatus.Confirmed, false);

                if (!string.IsNullOrEmpty(error_msg))
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = transferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274")+":"+ error_msg });
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Rows collected before the exception stay in the list; this row is appended after
                // them.
                result.Add(new SyncResult { WH_ID = "", DATA_ID = transferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000288") + ":" + ex.Message });
            }

            return result;
        }


        /// <summary>
        /// 库内转移单明细库存确认
        /// </summary>
        /// <param name="transferid"></param>
        /// <param name="lineids"></param>
        /// <param name="guids"></param>
        /// <returns></returns>
        public List<SyncResult> TransferDetailConfirm(string transferid, string lineids, string guids)
        {
            var result = new List<SyncResult>();//返回前端的数据

            var unityContainer = UnityTool.GetUnityContainer();
            CrudRepository<inv_transfer_pick_detail> inv_transfer_pick_detail_Repository = unityContainer.Resolve<CrudRepository<inv_transfer_pick_detail>>();
            CrudRepository<inv_transfer> inv_transfer_Repository = unityContainer.Resolve<CrudRepository<inv_transfer>>();
            var invFunction = unityContainer.Resolve<Inv.InvFunction>();
            var invCommonMethod = unityContainer.Resolve<Inv.InvCommonMethod>();
            //上下文对象
            var uow = unityContainer.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();

            // The GUID list is parsed before the try block, so an exception here, such as from a
            // null guids, reaches the caller instead of becoming a SyncResult. Empty entries are
            // dropped, so "a,,b" yields two keys.
            var listKey = guids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            try
            {
                var wh = unityContainer.Resolve<RoleManage.DTO.WHConfigQueryDTO>();

                // Runs inside the try block before the transfer is loaded, so an exception from it
                // also becomes a single failure row.
                CheckWavePickTaskDoing(unityContainer);

                #region 校验
                var transfer = inv_transfer_Repository.GetByID(transferid);
                // For transfers of type "InvMove" the status check is skipped. A transferid with
                // no matching transfer leaves transfer null, and the property access throws into
                // the catch block.
                if (transfer.TRANSFER_TYPE_SC != "InvMove")
                {
                    invCommonMethod.CheckInvTransferStatus(unityContainer, transferid, InvTransferStatus.Confirmed, false);
                }
                #endregion

                #region 批量更新
                // Details are selected only by GUID; a GUID given twice still matches its row
                // once.
                var inv_transfer_pick_details = inv_transfer_pick_detail_Repository.GetByQuery(q => listKey.Contains(q.GUID));

                //查询货品，以这些货品分类每个线程处理自己的
                var skulist = inv_transfer_pick_details.Select(s => s.SKU_ID).Distinct().ToList();

                List<SaveDelegate> operationList = new List<SaveDelegate>();
                List<object> models = new List<object>();
                List<IAsyncResult> taskResult = new List<IAsyncResult>();
                foreach (var item in skulist)
                {
                    var list = inv_transfer_pick_details.Where(w => w.SKU_ID == item).OrderByDescending(o => o.TRANSFER_ID + o.LINE_ID).ToList();

                    SaveDelegate asyncExec = TransferSaveConfirm;
                    models.Add(list);
                    operationList.Add(asyncExec);
                }

                // 线程数量限制
                var evl = CommonMethod.ThreadExecLimit<inv_transfer_pick_detail>(models, true);
                //获取结果
                result = MultiTaskFactory.GetResult(evl, (object item, int index) =>
                {
                    return TransferSaveConfirm(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);
                });
                if (result.Count == 0)
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = transferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000283") });
                }

                #region 保存日志
                var status = CommonMethod.ConvertOperationStatus(result.Where(w => w.IS_OK == "Y").Count(), result.Where(w => w.IS_OK == "N").Count());
                _operationLogProcessor.UdfLog(new UdfOperationInfo()
                {
                    BussnessId = transferid,
                    OperationModule = OperationModule.TRANSFER,
                    Status = status,
                    IsCommit = true,
                    OperationLog = $"#明细确认##成功#:{result.Where(w => w.IS_OK == "Y").Count()}#失败#:{result.Where(w => w.IS_OK == "N").Count()}"
                });
                #endregion

                // As in TransferConfirm, the status update runs after the batch whatever the
                // per-line outcome.
                var error_msg = invFunction.UpdateInvTransferStatus(transferid, InvTransferStatus.Confirmed, false);

                if (!string.IsNullOrEmpty(error_msg))
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = transferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + error_msg });
                }
                #endregion
            }
            catch (Exception ex)
            {
                result.Add(new SyncResult { WH_ID = "", DATA_ID = transferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InvInfoService_000483") + ":" + ex.Message });
            }

            return result;
        }
        /// <summary>
        /// 保存拣货确认
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        /// <returns></returns>
        public List<SyncResult> TransferSaveConfirm(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            var result = new List<SyncResult>();//返回前端的数据

            // The callback passes each list as object; obj must be a
            // List<inv_transfer_pick_detail>, since the as cast yields null otherwise and the loop
            // below would throw.
            List<inv_transfer_pick_detail> inv_move_pick_details = obj as List<inv_transfer_pick_detail>;


            // Applies the user and session captured by the caller before any line is processed.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            foreach (inv_transfer_pick_detail item in inv_move_pick_details)
            {
                //创建独立的容器
                using (var workContextModel = UnityTool.GetCreateChildContainer(ref wh))
                {
                    //使用新建的对象
                    var unityContainer = workContextModel.WorkContext as IWmsWorkContext;

                    #region 锁定转移单、明细
                    // Each line takes its own lock keyed on "InvTransfer", the transfer id and the
                    // line id, with the RetyThreeTimes condition passed as given.
                    using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("InvTransfer",
                       item.TRANSFER_ID,
                        item.LINE_ID,
                        FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
                    {
                        // The warehouse id is taken from the line's child container and set before
                        // Lock is called.
                        quantumLockManager.SetWhId(CommonMethod.GetWhGid(unityContainer));
                        //加锁
                        quantumLockManager.Lock();
                        // InvFunction and the unit of work are resolved from the line's child
                        // container, not from the container used by the entry points.
                        var invFunction = unityContainer.Resolve<Inv.InvFunction>();
                        //上下文对象
                        var uow = unityContainer.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
                        //开启事物
                        var transaction = uow.DataContext.Database.BeginTransaction();

                        try
                        {
                            // The line is confirmed through the unit of work, and Commit(true)
                            // runs while the transaction is open; transaction.Commit must follow,
                            // or disposing the transaction discards the saved changes.
                            invFunction.ExecuteTransferConfirm(unityContainer, uow, item, loginUser.UserID);
                            uow.Commit(true);
                            transaction.Commit();
                            result.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "" });
                        }
                        catch (Exception ex)
                        {
                            // A failure rolls back only this line's transaction and records the
                            // exception message; the loop then continues with the next line.
                            transaction.Rollback();
                            result.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = ex.Message });
                        }
                        finally
                        {
                            // Dispose runs on both paths; the lock manager and the child container
                            // are disposed afterward by their using blocks.
                            transaction.Dispose();
                        }
                    }
                    #endregion
                }
            }
            // One row per input line, in the order of the list.
            return result;
        }
    }
}
