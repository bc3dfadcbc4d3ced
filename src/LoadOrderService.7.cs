/*
 * Ships load orders one at a time and returns a list of SyncResult entries keyed by load ID. Both
 * methods first read, for all requested IDs, the load orders, their detail lines and the shipping
 * pick details, and check the shipping orders. Then, for each load ID, they take a non-waiting
 * "LoadShiped" lock, call Shiped, queue an event log, write an operation log and record a result.
 * ShippingByPickIds wraps each order in its own read-committed transaction and skips the order if
 * the lock fails; LoadShippingByPickIds runs without an explicit transaction. Both share the
 * instance fields _user, _loadOrder, _unitofWork and _repo.
 */
using Quantum.Framework;
using Quantum.Framework.Core.DI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Infrastructures.Data;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebApi.SignalR;
using Quantum.FrameWorkCore.WebUI;
using SCM.BasicDatum.Model.Models;
using SCM.Contract.Log.Models;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.LoadOrder;
using SCM.WMS7.DTO.Load操作;
using SCM.WMS7.DTO.OutBillOfLading;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Reports.WaveMonitoring;
using SCM.WMS7.DTO.WebApiRequest;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Atomic;
using SCM.WMS7.Service.Atomic.BasicDatum;
using SCM.WMS7.Service.Atomic.InBound;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.QFunctionSerial;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Processor.SetUserDefault;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.Services;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Revise;
using SCM.WMS7.Service.Rule;
using SCM.WMS7.Service.Statistical;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.Diff;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 装车单服务类
    /// </summary>
    public partial class LoadOrderService : BaseService, ILoadOrderService, IUdfEntity
    {
        #region 私有方法
        /// <summary>
        /// 根据PickIds进行发运
        /// </summary>
        /// <param name="loadIds"></param>
        /// <param name="customzedValidations"></param>
        /// <returns></returns>
        private List<SyncResult> ShippingByPickIds(List<string> loadIds, List<IValidation> customzedValidations)
        {
            // Holds one entry per outcome, so a null loadIds gives an empty list.
            List<SyncResult> Results = new List<SyncResult>();
            //用户信息
            _user = UserContext.GetLoginUser();
            string UserSessionID = UserContext.GetUserSessionID();
            // Resolved once here and captured by every queued event-log task below.
            WHConfigQueryDTO _wh = _unity.Resolve<WHConfigQueryDTO>();
            if (loadIds != null)
            {
                ShippingProcessor shippingProcessor = _unity.Resolve<ShippingProcessor>();
                // These lists are read once for all IDs and materialised before the loop, so later
                // iterations keep using them even after a failed order reloads the repository.
                List<load_order> loadOrders = _repo.GetByQuery<load_order>(n => loadIds.Contains(n.LOAD_ID));
                List<load_order_detail> loadOrderDetail = _repo.GetByQuery<load_order_detail>(n => loadIds.Contains(n.LOAD_ID));

                // Distinct pick IDs across every requested load order feed the single
                // shipping_pick_detail query below; an order with three lines on two picks adds
                // two IDs.
                List<string> pickIds = loadOrderDetail.Select(n => n.PICK_ID).Distinct().ToList();

                if (loadOrderDetail.Any())
                {
                    var soids = loadOrderDetail.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                    // Called outside the per-order try blocks, so an exception from it ends the
                    // whole call before any order is locked.
                    CheckShippingDiseaseType(soids);
                }
                List<shipping_pick_detail> shippings = _repo.GetByIDs<shipping_pick_detail>(n => n.PICK_ID, pickIds);
                // Helper services are resolved once and passed to Shiped for each order, so every
                // iteration shares the same instances.
                var outboundCommon = _unity.Resolve<OutboundCommonMethod>();
                var bllShippingSerial = _unity.Resolve<ShippingSerialService>();
                var NextNumGenService = _unity.Resolve<NextNumGenService>();
                // Each order gets its own lock and its own transaction, so one failure does not
                // stop the remaining IDs.
                for (int i = 0; i < loadIds.Count; i++)
                {
                    var LockID = loadIds[i];
                    // A "LoadShiped" lock is held per load order for the whole iteration; NoWait
                    // means a second caller on the same order fails in Lock() instead of waiting,
                    // and that failure becomes a failed result for the order.
                    using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("LoadShiped", LockID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null, null))
                    {
                        // Warehouse and expiry are set on the lock manager before Lock() is
                        // called.
                        lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                        lockManager.SetExpireTime(3600000);
                        try
                        {
                            lockManager.Lock();
                        }
                        catch (Exception lockEx)
                        {
                            LogEx.LogError(lockEx);
                            // The ERROR_MSG template takes the load ID and the exception message
                            // as its two arguments; the continue skips the transaction entirely.
                            Results.Add(new SyncResult() { WH_ID = "", DATA_ID = LockID, DATA_LINE_ID = "0", IS_OK = "N", ERROR_MSG = string.Format("Outbound_000070".R(), LockID, lockEx.Message), ERROR_MSG_CODE = (lockEx as BusinessException)?.MesssageCode });
                            continue;
                        }
                        // Everything Shiped writes for this order commits or rolls back together
                        // at read-committed isolation.
                        using (var tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                        {
                            try
                            {
                                // Shiped returns an optional follow-up action that is deliberately
                                // held back until the transaction has committed.
                                Action act = Shiped(LockID,
                                UserSessionID,
                                shippingProcessor,
                                outboundCommon,
                                bllShippingSerial,
                                NextNumGenService,
                                loadOrders,
                                loadOrderDetail,
                                shippings,
                                customzedValidations);


                                //事务提交
                                tran.Commit();

                                //增加日志
                                _loadOrder.WH_ID = whModel.WH_GID;

                                // _loadOrder is the instance field read as the current order once
                                // Shiped has run; its warehouse is set first so the mapped DTO
                                // carries it.
                                var messageDto = WmsAutoMapper.Mapper.Map<load_order, LoadOrderEditDTO>(_loadOrder);
                                //增加日志
                                messageDto.LOAD_STATUS_CODE = LoadOrderStatus.Shipped.ToString();
                                //记录异步任务日志
                                ScopedTask.Run(taskUnity =>
                                {
                                    // The event log is written on a scoped background task, so
                                    // logging does not hold up the loop and its failure does not
                                    // affect this order's result.
                                    MessageTool.SaveEventLog(
                                    "WMS", //Partition Key
                                    "装车发货".R(),       // Message Code
                                    JsonConvert.JsonSerializer(messageDto),
                                    _user,//操作人信息
                                    UserSessionID,
                                    null, null,
                                    _loadOrder.LOAD_ID,
                                    _loadOrder.LOAD_ID,
                                    _wh);
                                });


                                // The success entry is added after commit, so a Y here means the
                                // order's changes are persisted.
                                Results.Add(new SyncResult() { WH_ID = "", DATA_ID = LockID, DATA_LINE_ID = "0", IS_OK = "Y" });
                                // Runs outside the committed transaction; anything it throws is
                                // handled by the catches below like a shipping failure.
                                act?.Invoke();

                                // Writes the operation log for this single load ID after the order
                                // has been shipped.
                                this.OperationLog(new List<string> { LockID }, "OutboundInfoService_000405", "LOAD_ORDER", true, true);
                            }
                            catch (BusinessException ex)
                            {
                                LogEx.LogError(ex);
                                // Code LO000001 still persists LOAD_UDF9 = "Y" after the order's
                                // changes are rolled back; this flag marks the order as
                                // already sent to the third party so it is not sent twice.
                                if (ex.MesssageCode == "LO000001")
                                {
                                    try
                                    {
                                        // Roll back first so the order's partial changes are
                                        // discarded before the flag is written on its own.
                                        tran.Rollback();
                                    }
                                    catch (Exception rollbackEx)
                                    {
                                        LogEx.LogDebug(rollbackEx.Message);
                                    }
                                    // Clearing the unit of work and reloading the repository keep
                                    // the rolled-back entities from being saved with the flag.
                                    _unitofWork.Reset();
                                    _repo.ReloadAll();
                                    //UDF9表示已传第三方，不能重复传给第三方，避免超提
                                    var sentOrder = _repo.GetByQuery<load_order>(n => n.LOAD_ID == LockID).FirstOrDefault();
                                    sentOrder.LOAD_UDF9 = "Y";
                                    this.AutoFillModelData(sentOrder);
                                    _repo.Update<load_order>(sentOrder);
                                    // This commit stands apart from the rolled-back transaction,
                                    // so the flag survives while the shipment does not.
                                    _unitofWork.Commit(isUseTransaction: true);
                                }
                                // Reset and reload run for every business error so the next load
                                // ID does not inherit this order's pending changes.
                                _unitofWork.Reset();
                                _repo.ReloadAll();

                                //事务回滚
                                try
                                {
                                    // In the LO000001 path the transaction was already rolled
                                    // back, so a failing Rollback here is only logged at debug
                                    // level.
                                    tran.Rollback();
                                }
                                catch (Exception rollbackEx)
                                {
                                    LogEx.LogDebug(rollbackEx.Message);
                                }
                                // The raw business message is formatted with the load ID, and the
                                // exception's message code is kept for callers.
                                Results.Add(new SyncResult() { WH_ID = "", DATA_ID = LockID, DATA_LINE_ID = "0", IS_OK = "N", ERROR_MSG = string.Format("{0},发货失败:{1}", LockID, ex.Message), ERROR_MSG_CODE = ex.MesssageCode });
                            }
                            catch (Exception ex)
                            {
                                Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
                                // Pending changes are discarded before rollback, as in the
                                // business-error path.
                                _unitofWork.Reset();
                                _repo.ReloadAll();

                                //事务回滚
                                try
                                {
                                    tran.Rollback();
                                }
                                catch (Exception rollbackEx)
                                {
                                    LogEx.LogDebug(rollbackEx.Message);
                                }

                                // Defaults to the exception text and is replaced only for the
                                // concurrency case.
                                string msg = ex.Message;

                                string err = null;
                                // A concurrency conflict, for example another process updating the
                                // same rows, is reported with a localized message instead of the
                                // framework text.
                                if (ex is EFConcurrencyException)
                                {
                                    msg = "Outbound_000071".R();
                                }
                                if (ex is BusinessException)
                                {
                                    err = ((BusinessException)ex).MesssageCode;
                                }
                                // Uses the same localized template as a lock failure: the load ID,
                                // then the message.
                                Results.Add(new SyncResult() { WH_ID = "", DATA_ID = LockID, DATA_LINE_ID = "0", IS_OK = "N", ERROR_MSG = string.Format("Outbound_000070".R(), LockID, msg), ERROR_MSG_CODE = err });
                            }
                        }
                    }

                }
            }
            // Entries follow the order of loadIds, with failed and successful orders mixed.
            return Results;
        }
        #endregion

        /// <summary>
        /// pickids发运接口
        /// </summary>
        /// <param name="loadIds">装车单id</param>
        /// <param name="customzedValidations">客户业务要定制的检验，不传赋空，传了会通过反射执行,名空间号和方法名</param>
        /// <returns>成功还是失败</returns>
        public List<SyncResult> LoadShippingByPickIds(List<string> loadIds, List<IValidation> customzedValidations = null)
        {
            // Same flow as ShippingByPickIds, but without an explicit database transaction or
            // error logging.
            List<SyncResult> Results = new List<SyncResult>();
            //用户信息
            _user = UserContext.GetLoginUser();
            string UserSessionID = UserContext.GetUserSessionID();
            WHConfigQueryDTO _wh = _unity.Resolve<WHConfigQueryDTO>();
            if (loadIds != null)
            {
                // The orders, details and pick details are read once for every requested ID and
                // reused in each iteration.
                ShippingProcessor shippingProcessor = _unity.Resolve<ShippingProcessor>();
                List<load_order> loadOrders = _repo.GetByQuery<load_order>(n => loadIds.Contains(n.LOAD_ID));
                List<load_order_detail> loadOrderDetail = _repo.GetByQuery<load_order_detail>(n => loadIds.Contains(n.LOAD_ID));

                List<string> pickIds = loadOrderDetail.Select(n => n.PICK_ID).Distinct().ToList();
                // With no detail lines, the check is skipped and pickIds is empty.
                if (loadOrderDetail.Any())
                {
                    var soids = loadOrderDetail.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                    CheckShippingDiseaseType(soids);
                }
                List<shipping_pick_detail> shippings = _repo.GetByIDs<shipping_pick_detail>(n => n.PICK_ID, pickIds);
                var outboundCommon = _unity.Resolve<OutboundCommonMethod>();
                var bllShippingSerial = _unity.Resolve<ShippingSerialService>();
                var NextNumGenService = _unity.Resolve<NextNumGenService>();
                for (int i = 0; i < loadIds.Count; i++)
                {
                    var LockID = loadIds[i];
                    // A NoWait lock, so a concurrent shipment of the same order fails at Lock()
                    // instead of blocking.
                    using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("LoadShiped", LockID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null, null))
                    {
                        lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                        lockManager.SetExpireTime(3600000);
                        try
                        {
                            // Lock() sits inside the try, so a lock failure reaches the catches
                            // below and is reported like a shipping failure.
                            lockManager.Lock();
                            // Shiped runs with no surrounding transaction here, so whatever it
                            // commits is not undone by the catch blocks.
                            Action act = Shiped(LockID,
                            UserSessionID,
                            shippingProcessor,
                            outboundCommon,
                            bllShippingSerial,
                            NextNumGenService,
                            loadOrders,
                            loadOrderDetail,
                            shippings,
                            customzedValidations);

                            //增加日志
                            _loadOrder.WH_ID = whModel.WH_GID;

                            var messageDto = WmsAutoMapper.Mapper.Map<load_order, LoadOrderEditDTO>(_loadOrder);
                            //增加日志
                            messageDto.LOAD_STATUS_CODE = LoadOrderStatus.Shipped.ToString();
                            //记录异步任务日志
                            ScopedTask.Run(taskUnity =>
                            {
                                MessageTool.SaveEventLog(
                                "WMS", //Partition Key
                                "装车发货".R(),       // Message Code
                                JsonConvert.JsonSerializer(messageDto),
                                _user,//操作人信息
                                UserSessionID,
                                null, null,
                                _loadOrder.LOAD_ID,
                                _loadOrder.LOAD_ID,
                                _wh);
                            });


                            // Recorded before the follow-up action runs, so a later exception from
                            // act or OperationLog adds a second, failed entry for the same ID.
                            Results.Add(new SyncResult() { WH_ID = "", DATA_ID = LockID, DATA_LINE_ID = "0", IS_OK = "Y" });
                            // The deferred action from Shiped runs only after the event log has
                            // been queued and the success entry recorded.
                            act?.Invoke();
                            this.OperationLog(new List<string> { LockID }, "OutboundInfoService_000405", "LOAD_ORDER", true, true);
                            
                        }
                        catch (BusinessException ex)
                        {
                            // LO000001 marks the order as already sent to the third party, and the
                            // flag is persisted so it is not sent again.
                            if (ex.MesssageCode == "LO000001")
                            {
                                //UDF9表示已传第三方，不能重复传给第三方，避免超提
                                _loadOrder.LOAD_UDF9 = "Y";
                                // The flag is set on _loadOrder as it stands, since there is no
                                // transaction to roll back first, and it is committed before Reset
                                // discards the rest.
                                this.AutoFillModelData(_loadOrder);
                                _repo.Update<load_order>(_loadOrder);
                                _unitofWork.Commit(isUseTransaction: true);
                            }
                            // Clears tracked changes and reloads so the next load ID starts
                            // without this order's pending edits.
                            _unitofWork.Reset();
                            _repo.ReloadAll();

                            // Keeps the business message code so callers can tell LO000001 apart
                            // from other failures.
                            Results.Add(new SyncResult() { WH_ID = "", DATA_ID = LockID, DATA_LINE_ID = "0", IS_OK = "N", ERROR_MSG = string.Format("{0},发货失败:{1}", LockID, ex.Message), ERROR_MSG_CODE = ex.MesssageCode });
                        }
                        catch (Exception ex)
                        {
                            // Discards the unit of work's pending changes; nothing is rolled back
                            // because no transaction was opened.
                            _unitofWork.Reset();
                            _repo.ReloadAll();

                            string msg = ex.Message;

                            string err = null;
                            if (ex is EFConcurrencyException)
                            {
                                msg = "Outbound_000071".R();
                            }
                            if (ex is BusinessException)
                            {
                                err = ((BusinessException)ex).MesssageCode;
                            }
                            // Concurrency failures get the localized Outbound_000071 text; other
                            // exceptions keep their own message.
                            Results.Add(new SyncResult() { WH_ID = "", DATA_ID = LockID, DATA_LINE_ID = "0", IS_OK = "N", ERROR_MSG = string.Format("Outbound_000070".R(), LockID, msg), ERROR_MSG_CODE = err });
                        }
                    }

                }
            }
            // Returns an empty list when loadIds is null; otherwise entries follow the order of
            // the IDs.
            return Results;
        }
    }
}
