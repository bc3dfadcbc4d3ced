/*
 * Runs value-added-service work-order workflow steps: transactional saves, per-step status
 * stamping, order and status validation, and automatic allocation. Both Commit overloads run a
 * delegate, save the unit of work and commit one read-committed transaction. One rethrows on
 * failure; the other logs and returns the message. Status helpers read vas_status rows keyed by
 * ORDER_ID plus a STATUS string and ordered by SEQ_NO. They also stamp or clear execution dates
 * and set the order's VAS_STATUS_SC. AutoAllocate and DetailAutoAllocate validate the order, call
 * Init, run the shared allocation, then update order status and write an operation log in one
 * transaction, reporting every outcome as SyncResult entries.
 */
namespace SCM.WMS7.Service
{
    using Quantum.FrameWorkCore.ExceptionEx;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.vasoutput;
    using SCM.WMS7.DTO.vasstatus;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class VasOrderService : VAS.BaseVasService, IService.IVasOrderService
    {
        #region 基础方法

        /// <summary>
        /// 开启事务保存
        /// </summary>
        /// <param name="action"></param>
        private void Commit(Action action)
        {
            using (var trans = _unitOfWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    // The order matters: the action queues changes, _unitOfWork.Commit saves them
                    // inside the open transaction, and only then does trans.Commit make them
                    // durable, so the delegate's writes and the save succeed or fail together.
                    action();
                    _unitOfWork.Commit();
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Any failure in the action or either commit rolls the transaction back and
                    // sends the exception on to the caller.
                    trans.Rollback();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 开启事务保存 带异常
        /// </summary>
        /// <param name="action"></param>
        /// <param name="errorMessage"></param>
        private void Commit(Action action, out string errorMessage)
        {
            // An empty message means success; callers test it with string.IsNullOrEmpty, and it is
            // replaced only when an exception is caught.
            errorMessage = string.Empty;
            using (var trans = _unitOfWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    action();
                    _unitOfWork.Commit();
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // A failing rollback is only logged, so the original exception still reaches
                    // errorMessage instead of being masked by the rollback error.
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception exp)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogError(exp);
                    }
                    Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
                    // The exception is not rethrown; the caller sees only its message text.
                    errorMessage = ex.Message;
                }
            }
        }

        /// <summary>
        /// 获取VAS状态
        /// </summary>
        private Model.Models.vas_status GetVasStatus(string vasOrderId, int currentStatus)
        {
            // STATUS is stored as text, so the numeric step is turned into its string form before
            // matching, e.g. step 3 matches STATUS "3"; null comes back when the order has no row
            // for that step.
            var status = currentStatus.ToString();
            return _repo.Get<Model.Models.vas_status>(s => s.ORDER_ID == vasOrderId && s.STATUS == status, false);
        }

        /// <summary>
        /// 更新VAS状态
        /// </summary>
        private void UpdateVasStatus(Model.Models.vas_order order, int currentStatus, bool isForward, KeyValuePair<Func<bool>, int> completeStatus, KeyValuePair<Func<bool>, int> partStatus = default(KeyValuePair<Func<bool>, int>))
        {
            // With no status row for currentStatus the method changes nothing, neither the status
            // row nor the order's VAS_STATUS_SC.
            var status = GetVasStatus(order.VAS_ORDER_ID, currentStatus);
            if (status != null)
            {
                // Forward completion keeps an existing begin date and only fills it when missing,
                // then stamps the end date, executor and updater.
                Action execBeginEndDate = () =>
                {
                    if (status.EXECUTE_B_DATE == null || status.EXECUTE_B_DATE == DateTime.MinValue)
                        status.EXECUTE_B_DATE = DateTime.Now;
                    status.EXECUTE_E_DATE = DateTime.Now;
                    status.EXECUTE_BY = _user.UserID;
                    status.UPDATED_DATE = DateTime.Now;
                    status.UPDATED_BY = _user.UserID;
                    _repo.Update(status);
                };

                // Forward partial progress stamps the begin date only once, so repeated partial
                // steps keep the first start time.
                Action execBegin = () =>
                {
                    if (status.EXECUTE_B_DATE == null || status.EXECUTE_B_DATE == DateTime.MinValue)
                    {
                        status.EXECUTE_B_DATE = DateTime.Now;
                        status.EXECUTE_BY = _user.UserID;
                        status.UPDATED_DATE = DateTime.Now;
                        status.UPDATED_BY = _user.UserID;
                        _repo.Update(status);
                    }
                };

                // Reverse partial undo clears the end date and executor only when an end date
                // exists, leaving the begin date so the step reads as started but unfinished.
                Action execEnd = () =>
                {
                    {
                        if (status.EXECUTE_E_DATE != null && status.EXECUTE_E_DATE != DateTime.MinValue)
                        {
                            status.EXECUTE_E_DATE = null;
                            status.EXECUTE_BY = null;
                            status.UPDATED_DATE = DateTime.Now;
                            status.UPDATED_BY = _user.UserID;
                            _repo.Update(status);
                        }
                    }
                };

                // Reverse full undo clears both dates and the executor, so the step reads as never
                // started.
                Action nextExecEnd = () =>
                {
                    status.EXECUTE_B_DATE = null;
                    status.EXECUTE_E_DATE = null;
                    status.EXECUTE_BY = null;
                    status.UPDATED_DATE = DateTime.Now;
                    status.UPDATED_BY = _user.UserID;
                    _repo.Update(status);
                };

                //正向和逆向时间不同
                var doExec = isForward ? execBegin : execEnd;
                // Direction picks the pair: forward uses begin-stamp for partial and begin/end
                // stamp for complete; reverse uses end-clear for partial and full clear for
                // complete.
                var nextDoExec = isForward ? execBeginEndDate : nextExecEnd;

                // The part check runs first and wins when both predicates are true; a default
                // partStatus has a null Key and is skipped. completeStatus.Key is called without a
                // null check, so callers must supply it. Example: forward, part false, complete
                // true, so VAS_STATUS_SC becomes completeStatus.Value and the end date is stamped
                // now.
                if (partStatus.Key != null && partStatus.Key())
                {
                    order.VAS_STATUS_SC = partStatus.Value;
                    doExec();
                    _repo.Update(order);
                }
                else if (completeStatus.Key())
                {
                    order.VAS_STATUS_SC = completeStatus.Value;
                    nextDoExec();
                    _repo.Update(order);
                }
            }
        }

        /// <summary>
        /// 检查工单
        /// </summary>
        private void CheckVasOrder(Model.Models.vas_order order, Func<bool> checkFunc = null, string msg = null)
        {
            // A missing order fails before checkFunc is evaluated, so checkFunc may safely
            // dereference the order.
            if (order == null)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("VAS_000007"));
            }
            // checkFunc returning true means the order is invalid; the message is msg, a comma and
            // the order id, e.g. "X" and "V1" give "X,V1".
            if (checkFunc != null && checkFunc())
            {
                throw new BusinessException(msg + "," + order.VAS_ORDER_ID);
            }
        }

        /// <summary>
        /// 检测VAS状态
        /// </summary>
        private void CheckVasStatus(Model.Models.vas_order order)
        {
            // Only the VasStatus.Vas step row is checked; both its begin and end dates must be
            // set, with null and DateTime.MinValue both counting as unset.
            var item = _repo.GetByQuery<Model.Models.vas_status>(s => s.ORDER_ID == order.VAS_ORDER_ID && s.STATUS == SCM.WMS7.DTO.Enum.VasStatus.Vas.ToString(), true, false).FirstOrDefault();
            if (item == null)
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("工单无完工流程"));

            if ((item.EXECUTE_B_DATE == null || item.EXECUTE_B_DATE == DateTime.MinValue) || (item.EXECUTE_E_DATE == null || item.EXECUTE_E_DATE == DateTime.MinValue)) //完成也得开始
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("工单还未加工完成"));
        }

        #endregion 基础方法

        #region 自定义方法

        /// <summary>
        /// 获取VAS工单明细: all lines of the order when lineIds is null, else only the listed lines.
        /// </summary>
        private List<Model.Models.vas_order_detail> GetVasOrderDetails(string vasOrderId, List<decimal> lineIds = null)
        {
            // A null lineIds returns every line, while an empty list matches no line because
            // Contains is false for every LINE_ID.
            return lineIds == null
                ? _repo.GetByQuery<Model.Models.vas_order_detail>(n => n.VAS_ORDER_ID == vasOrderId)
                : _repo.GetByQuery<Model.Models.vas_order_detail>(n => n.VAS_ORDER_ID == vasOrderId && lineIds.Contains(n.LINE_ID));
        }

        /// <summary>
        /// 获取VAS工单
        /// </summary>
        private Model.Models.vas_order GetVasOrderById(string vasOrderId)
        {
            // Throws for a missing order and for one whose status is Closed, so callers can use it
            // purely as a guard and ignore the result.
            var vasOrderModel = _repo.Get<Model.Models.vas_order>(n => n.VAS_ORDER_ID == vasOrderId, false);
            if (vasOrderModel == null)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("VAS_000265"));
            }
            if (vasOrderModel.VAS_STATUS_SC == VasStatus.Closed)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("VAS_000266"));
            }
            return vasOrderModel;
        }

        /// <summary>
        /// Checks step order by SEQ_NO. Forward requires the step to exist and have begun, with no
        /// later step both begun and ended. Reverse, the default, requires the step to exist and
        /// not be both begun and ended, with every earlier step begun. Unlike the helpers above,
        /// only null counts as unset here.
        /// </summary>
        public void CheckVasOrderStatus(string vasOrderId, int execstep, bool IsForward = false)
        {
            // A null, empty or whitespace id is rejected before any query runs.
            if (vasOrderId == null || string.IsNullOrWhiteSpace(vasOrderId))
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("VAS_000267"), new object[0]));
            }
            // Sorting by SEQ_NO makes the FirstOrDefault lookups below return the lowest-sequence
            // match, so error messages name the earliest offending step.
            var _statusModels = _repo.GetByQuery<Model.Models.vas_status>(q => q.ORDER_ID == vasOrderId, true, false).OrderBy(n => n.SEQ_NO);
            if (IsForward)
            {
                var nowstatusModel = _statusModels.FirstOrDefault(f => f.STATUS == execstep.ToString());
                if (nowstatusModel == null)
                {
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("VAS_000268"));
                }
                else if (nowstatusModel.EXECUTE_B_DATE == null)
                {
                    throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("VAS_000269"), Quantum.FrameWorkCore.WebUI.C.R(nowstatusModel.STATUS_NAME), nowstatusModel == null ? "" : Quantum.FrameWorkCore.WebUI.C.R(nowstatusModel.STATUS_NAME)));
                }
                // Example: steps at SEQ_NO 1 and 2 where step 2 has both dates; a forward check of
                // step 1 fails naming step 2.
                var execstatusModel = _statusModels.Where(w => (w.SEQ_NO > nowstatusModel.SEQ_NO) && (w.EXECUTE_B_DATE != null && w.EXECUTE_E_DATE != null)).FirstOrDefault();
                if (execstatusModel != null)
                {
                    throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("VAS_000270"), Quantum.FrameWorkCore.WebUI.C.R(execstatusModel.STATUS_NAME), nowstatusModel == null ? "" : Quantum.FrameWorkCore.WebUI.C.R(nowstatusModel.STATUS_NAME)));
                }
            }
            else
            {
                var nowstatusModel = _statusModels.FirstOrDefault(f => f.STATUS == execstep.ToString());
                if (nowstatusModel == null)
                {
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("VAS_000268"));
                }
                else if ((nowstatusModel.EXECUTE_B_DATE != null) && (nowstatusModel.EXECUTE_E_DATE != null))
                {
                    throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("VAS_000271"), Quantum.FrameWorkCore.WebUI.C.R(nowstatusModel.STATUS_NAME), nowstatusModel == null ? "" : Quantum.FrameWorkCore.WebUI.C.R(nowstatusModel.STATUS_NAME)));
                }
                // Example: step 1 never begun and a reverse check of step 2 fails naming step 1,
                // so steps cannot be run ahead of their predecessors.
                var execstatusModel = _statusModels.Where(w => (w.SEQ_NO < nowstatusModel.SEQ_NO) && (w.EXECUTE_B_DATE == null)).FirstOrDefault();
                if (execstatusModel != null)
                {
                    throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("VAS_000272"), Quantum.FrameWorkCore.WebUI.C.R(execstatusModel.STATUS_NAME), nowstatusModel == null ? "" : Quantum.FrameWorkCore.WebUI.C.R(nowstatusModel.STATUS_NAME)));
                }
            }

        }

        /// <summary>
        /// Returns one result list instead of throwing: allocation entries from AutoAllocateCommon,
        /// plus an "N" entry for a failed transaction or any earlier exception. The status check
        /// uses the default reverse direction, so the Allocated step must not already be finished
        /// and every earlier step must have begun.
        /// </summary>
        public List<DTO.Other.SyncResult> AutoAllocate(string vasOrderId, RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            var syncResult = new List<DTO.Other.SyncResult>();
            try
            {
                // The returned order is not used; the call is made only for its missing or closed
                // checks.
                this.GetVasOrderById(vasOrderId);
                this.Init(vasOrderId);
                this.CheckVasOrderStatus(vasOrderId, SCM.WMS7.DTO.Enum.VasStatus.Allocated);
                this.CheckExistStockup();
                // Allocation results are kept whatever they hold; the status update below runs
                // even if some entries are "N".
                var commonResult = this.AutoAllocateCommon(vasOrderId, null, null);
                syncResult.AddRange(commonResult);
                Commit(() =>
                {
                    // Every detail row of the order is read and passed to _repo.Reload inside the
                    // transaction before the status update.
                    var orderdetails = _repo.GetByQuery<Model.Models.vas_order_detail>(p => p.VAS_ORDER_ID == vasOrderId, true, false);
                    orderdetails.ForEach(f =>
                    {
                        _repo.Reload(f);
                    });
                    orderdetails.Sum(p => p.VAS_ALLOCATED_QTY);
                    orderdetails.Sum(p => p.VAS_PICKED_QTY);
                    orderdetails.Sum(p => p.VASED_QTY);
                    orderdetails.Sum(p => p.VAS_QTY);
                    // The status update and the operation log share one transaction, so a failure
                    // writing the log also rolls back the status change.
                    UpdateOrderStatus(SCM.WMS7.DTO.Enum.VasStatus.Allocated, true);
                    // Success and failure counts come from IS_OK "Y" and "N"; e.g. 3 "Y" and 1 "N"
                    // pass (3, 1) to ConvertOperationStatus and put both counts into the log text.
                    var opStatus = Common.CommonMethod.ConvertOperationStatus(syncResult.Where(w => w.IS_OK == "Y").Count(), syncResult.Where(w => w.IS_OK == "N").Count());
                    _operationLogProcessor.UdfLog(new OperationLog.UdfOperationInfo()
                    {
                        BussnessId = vasOrderId,
                        OperationModule = OperationLog.OperationModule.VAS,
                        Status = opStatus,
                        OperationLog = string.Format("#VAS_000275#:{0},#VAS_000276#{1}", syncResult.Where(w => w.IS_OK == "Y").Count(), syncResult.Where(w => w.IS_OK == "N").Count())
                    });
                }, out var errorMsg);
                // A failed transaction adds one more "N" entry naming the order; allocation
                // results already in the list stay.
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    syncResult.Add(new DTO.Other.SyncResult()
                    {
                        DATA_ID = vasOrderId,
                        IS_OK = "N",
                        ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("VAS_000273") + "," + Quantum.FrameWorkCore.WebUI.C.R("VAS_000274") + ":" + errorMsg
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception from validation, Init or allocation is logged and turned into a
                // single "N" entry, so the caller always gets a list back.
                Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
                syncResult.Add(new DTO.Other.SyncResult()
                {
                    DATA_ID = vasOrderId,
                    IS_OK = "N",
                    ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("VAS_000277") + ":" + ex.Message
                });
            }
            return syncResult;
        }

        /// <summary>
        /// Same flow as AutoAllocate but limited to lineIds. The status check runs before Init, and
        /// detail rows are reloaded before the transaction instead of inside it.
        /// </summary>
        public List<DTO.Other.SyncResult> DetailAutoAllocate(string vasOrderId, List<decimal> lineIds)
        {
            var syncResult = new List<DTO.Other.SyncResult>();
            try
            {
                this.GetVasOrderById(vasOrderId);
                this.CheckVasOrderStatus(vasOrderId, SCM.WMS7.DTO.Enum.VasStatus.Allocated);
                this.Init(vasOrderId);
                this.CheckExistStockup();
                var commonResult = this.AutoAllocateCommon(vasOrderId, lineIds, null);
                syncResult.AddRange(commonResult);
                // All lines of the order are loaded, not only lineIds, because null is passed for
                // the filter.
                var detailModels = this.GetVasOrderDetails(vasOrderId, null);
                detailModels.ForEach(p =>
                {
                    _repo.Reload(p);
                });
                Commit(() =>
                {
                    detailModels.Sum(p => p.VAS_ALLOCATED_QTY);
                    detailModels.Sum(p => p.VAS_PICKED_QTY);
                    detailModels.Sum(p => p.VASED_QTY);
                    detailModels.Sum(p => p.VAS_QTY);
                    UpdateOrderStatus(SCM.WMS7.DTO.Enum.VasStatus.Allocated, true);
                    var opStatus = Common.CommonMethod.ConvertOperationStatus(syncResult.Where(w => w.IS_OK == "Y").Count(), syncResult.Where(w => w.IS_OK == "N").Count());
                    _operationLogProcessor.UdfLog(new OperationLog.UdfOperationInfo()
                    {
                        BussnessId = vasOrderId,
                        OperationModule = OperationLog.OperationModule.VAS,
                        Status = opStatus,
                        OperationLog = string.Format("#VAS_000275#:{0},#VAS_000276#{1}", syncResult.Where(w => w.IS_OK == "Y").Count(), syncResult.Where(w => w.IS_OK == "N").Count())
                    });
                }, out var errorMsg);
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    syncResult.Add(new DTO.Other.SyncResult()
                    {
                        DATA_ID = vasOrderId,
                        IS_OK = "N",
                        ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("VAS_000273") + "," + Quantum.FrameWorkCore.WebUI.C.R("VAS_000274") + ":" + errorMsg
                    });
                }
            }
            catch (Exception ex)
            {
                // Unlike AutoAllocate, this catch adds the "N" entry without logging the
                // exception.
                syncResult.Add(new DTO.Other.SyncResult()
                {
                    DATA_ID = vasOrderId,
                    IS_OK = "N",
                    ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("VAS_000277") + ":" + ex.Message
                });
            }
            return syncResult;
        }

        #endregion 自定义方法
    }
}
