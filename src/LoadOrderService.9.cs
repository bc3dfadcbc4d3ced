/*
 * Moves load orders between loading states: it stamps a status onto a load and its lines, cancels
 * loading for a whole load or for chosen lines, and takes shipped loads back to Load. CancelLoad
 * runs CancelLoadById once for each id, and CancelLoadById wraps CancelLoadMain in a database
 * transaction; CancelLoadByLineIds and CancelShipped open their own transactions. The batch
 * methods return one SyncResult per id with IS_OK "Y" or "N" instead of throwing, so one failing
 * load does not stop the rest. Operation logs and event logs are written only after the
 * transaction commits, and the event log runs on a background ScopedTask. The shared _user field
 * is refreshed from the login session, and _unitofWork is reset after each rollback.
 */
using SCM.WMS7.DTO;
using System;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Repository;
using Quantum.Framework;

using System.Collections.Generic;
using System.Linq;
using DbContext = SCM.WMS7.Model.Models.scmwmsContext;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Other;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.LiteModel.Delivery;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.JsonEx;
using System.Transactions;
using Dapper;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;


namespace SCM.WMS7.Service
{
    public partial class LoadOrderService : BaseService, ILoadOrderService, IUdfEntity
    {
        /// <summary>
        /// Works only when a load_status row exists for this load and this exact status; otherwise
        /// neither the step nor the header changes. Both entities go through _repo.Update with no
        /// commit here, so the caller must commit.
        /// </summary>
        public void UpdateLoadOrderStatus(load_order loadOrder, int status)
        {
            var su = _repo.Get<load_status>(s => s.ORDER_ID == loadOrder.LOAD_ID && s.STATUS == status, false);
            if (su != null)
            {
                // The step's begin and end dates are both set to the current time, so the step is
                // recorded as started and finished at once.
                su.EXECUTE_B_DATE = DateTime.Now;
                su.EXECUTE_E_DATE = DateTime.Now;
                su.EXECUTE_BY = _user.UserID;
                su.UPDATED_DATE = DateTime.Now;
                su.UPDATED_BY = _user.UserID;
                _repo.Update<load_status>(su);

                // The int is stored as its text form, so status 30 becomes "30" on the header.
                loadOrder.LOAD_STATUS = status.ToString();
                // Every status change gives the header a new ROW_VERSION.
                loadOrder.ROW_VERSION = CommonMethod.GenerateUUID();
                // ACTUAL_SHIP_DATE is stamped whatever status is passed, not only a shipping one.
                loadOrder.ACTUAL_SHIP_DATE = DateTime.Now;


                AutoFillModelData<load_order>(loadOrder);
                _repo.Update<load_order>(loadOrder);
            }
        }

        /// <summary>
        /// Only lines whose LOAD_STATUS text differs from the new status get updated. For example,
        /// with status 30, a line already at "30" is skipped and gets no new UPDATED_DATE. A null
        /// list throws at the foreach, and nothing is committed here.
        /// </summary>
        public void UpdateLoadOrderDetailStatus(List<load_order_detail> ldetail, int status)
        {
            foreach (var item in ldetail)
            {
                if (item.LOAD_STATUS != status.ToString())
                {
                    item.LOAD_STATUS = status.ToString();
                    item.UPDATED_BY = _user.UserID;
                    item.UPDATED_DATE = DateTime.Now;
                    _repo.Update<load_order_detail>(item);
                }
            }
        }

        /// <summary>
        /// Throws a business error with code LO000001 when the order has IS_TRANSFER "Y" and
        /// setting SYS-10115 is off; in every other case it returns without effect.
        /// </summary>
        private void CheckTransfer(load_order order)
        {
            if (order.IS_TRANSFER == "Y" && !CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10115"))
            {
                throw new BusinessException(C.R("Outbound_000075"), "LO000001");
            }
        }

        /// <summary>
        /// Returns 0 for an unknown load or for any LOAD_MODE other than "10".
        /// </summary>
        public int ShippingContainerCount(string loadId)
        {
            var loadOrder = _repo.GetByID<load_order>(loadId);
            if (loadOrder == null || loadOrder.LOAD_MODE != "10")
            {
                return 0;
            }
            // Counts distinct SHIPPING_CONTAINER_ID values over the load's lines. For example,
            // lines in containers A, A and B give 2.
            return GetDetails(loadId, null).Select(n => n.SHIPPING_CONTAINER_ID).Distinct().Count();
        }
        /// <summary>
        /// Splits ids on commas and drops empty entries, so "L1,,L2" cancels L1 and then L2. Each
        /// id has its own transaction. A failure adds an "N" entry with the formatted message, and
        /// the loop goes on to the next id.
        /// </summary>
        public List<SyncResult> CancelLoad(string ids)
        {
            List<SyncResult> result = new List<SyncResult>();
            _user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            // A duplicated id in the list is processed twice, and each pass gets its own result
            // entry.
            foreach (string id in ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList())
            {
                try
                {
                    CancelLoadById(id);
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = id, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = id, IS_OK = "N", ERROR_MSG = string.Format(C.R("Outbound_000069"), id, ex.Message) });
                }
            }
            return result;



        }
        /// <summary>
        /// Throws when the load id is unknown. Any exception becomes a BusinessException that
        /// carries only the message, and CancelLoad catches it.
        /// </summary>
        private void CancelLoadById(string loadId)
        {
            _user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();

            // The transaction covers both commits inside CancelLoadMain, so the line changes and
            // the header change stand or fall together.
            using (IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction())
            {

                try
                {
                    load_order _loadorder = _repo.GetByID<load_order>(loadId);
                    if (_loadorder == null)
                    {
                        throw new BusinessException(C.R("Outbound_000006"));
                    }

                    CancelLoadMain(_loadorder);

                    // The commit comes before the operation log and event log, so they are written
                    // only for a cancellation that was saved.
                    tran.Commit();

                    //取消成功记录操作日志
                    OperationLogAsync(new List<string> { loadId }, "OutboundInfoService_000406", "LOAD_ORDER");

                    // WH_ID is set to the warehouse's WH_GID only after the commit, and the mapped
                    // event message carries it.
                    _loadorder.WH_ID = whModel.WH_GID;
                    var messageDto = WmsAutoMapper.Mapper.Map<load_order, LoadOrderEditDTO>(_loadorder);
                    // The event records Load, the status being cancelled, rather than New, the
                    // status the load now has.
                    messageDto.LOAD_STATUS_CODE = SCM.WMS7.DTO.Enum.LoadOrderStatus.Load.ToString();
                    // The event log runs on a background task and captures _user, the session id,
                    // the load and whModel as they are at this point.
                    ScopedTask.Run(taskUnity =>
                    {
                        //事件记录处理放在异步线程中执行
                        MessageTool.SaveEventLog("WMS",
                                C.R("取消装车"),
                                JsonConvert.JsonSerializer(messageDto), _user, userssid, null, null, _loadorder.LOAD_ID, _loadorder.LOAD_ID, whModel);
                    });
                }
                catch (Exception e)
                {
                    // Rollback and Reset have their own try block, so if either fails it is only
                    // logged and the original error message still reaches the caller.
                    try
                    {
                        tran.Rollback();
                        _unitofWork.Reset();
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogDebug(ex.Message);
                    }
                    throw new BusinessException(e.Message);
                }
            }
        }
        /// <summary>
        /// 取消出货单LoadOrder: cancels the loading of every loaded line of the load as
        /// CancelLoadByLineIds does for chosen lines (lines back to New with no loaded quantity, the
        /// order loading cancelled when the load flow SYS-10096 is on, the Load status step
        /// cleared) and sets the load back to New. The changes are saved; the caller holds the
        /// transaction and writes the log and event.
        /// </summary>
        public void CancelLoadMain(load_order loadorder)
        {
            var loadId = loadorder.LOAD_ID;
            // Only lines now in Load status are read, with tracking on so that the edits below are
            // saved by the next commit.
            var loadorderdetails = _repo.GetByQuery<load_order_detail>(c => c.LOAD_ID == loadId && c.LOAD_STATUS == LoadOrderStatus.Load.ToString(), true);
            // The lines with a non-zero LOAD_QTY are kept before the quantities are cleared,
            // because after the loop every line has 0. For example, lines with quantities 5, 0 and
            // 3 pass two lines to the processor.
            var loadedDetails = loadorderdetails.Where(d => d.LOAD_QTY != 0).ToList();
            foreach (var detail in loadorderdetails)
            {
                detail.LOAD_QTY = 0;
                detail.LOAD_STATUS = LoadOrderStatus.New.ToString();
                AutoFillModelData<load_order_detail>(detail);
            }
            // The line changes are saved before the loading processor is called.
            _unitofWork.Commit(true);

            if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10096"))
            {
                // This runs only when setting SYS-10096 is on; the processor gets just the lines
                // that had a quantity.
                OrderLoadingProcessor processor = _unity.Resolve<OrderLoadingProcessor>();
                processor.SetProcessData(loadedDetails);
                processor.Cancel(loadId);
            }

            // Only the Load step is cleared; the other status steps of the load are left as they
            // are.
            var loadstatus = _repo.Get<load_status>(s => s.ORDER_ID == loadId && s.STATUS == LoadOrderStatus.Load, false);
            if (loadstatus != null)
            {
                loadstatus.EXECUTE_B_DATE = null;
                loadstatus.EXECUTE_E_DATE = null;
                loadstatus.EXECUTE_BY = string.Empty;
                loadstatus.UPDATED_DATE = DateTime.Now;
                // The step row is changed in place and saved by the commit below, without an
                // explicit Update call.
                loadstatus.UPDATED_BY = User.UserID;
            }

            // The header goes back to New even when none of its lines were in Load.
            loadorder.LOAD_STATUS = LoadOrderStatus.New.ToString();
            loadorder.UPDATED_BY = User.UserID;
            loadorder.UPDATED_DATE = DateTime.Now;
            _repo.Update(loadorder);
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// A null or empty list throws before the transaction starts, so the caller gets an
        /// exception instead of an "N" result. The load id comes from the first entry only.
        /// </summary>
        public SyncResult CancelLoadByLineIds(List<LoadOrderDetailQueryDTO> list)
        {
            string loadId;
            if (list == null || list.Count == 0)
            {
                throw new BusinessException(C.R("Outbound_000006"));
            }

            loadId = list.First().LOAD_ID;

            using (IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction())
            {

                try
                {
                    var status = new List<string> { LoadOrderStatus.Load.ToString(), LoadOrderStatus.PartLoad.ToString() };
                    // The load must be in Load or PartLoad; any other state throws inside the try
                    // and gives an "N" result.
                    var _loadorder = _repo.Get<load_order>(s => s.LOAD_ID == loadId && status.Contains(s.LOAD_STATUS), false);
                    if (_loadorder == null)
                    {
                        throw new BusinessException(C.R("Outbound_000006"));
                    }

                    var lineIds = list.Select(c => c.LINE_ID).ToList(); ;

                    // Only lines of that one load that are in Load status and whose LINE_ID is in
                    // the list are matched. Ids of lines that are not loaded, or that belong to
                    // other loads, are ignored.
                    var loadorderdetails = _repo.GetByQuery<load_order_detail>(c => c.LOAD_ID == loadId && c.LOAD_STATUS == LoadOrderStatus.Load.ToString() && lineIds.Contains(c.LINE_ID), true);

                    var loadorderdetails2 = new List<load_order_detail>();

                    if (loadorderdetails != null && loadorderdetails.Count > 0)
                    {
                        foreach (var tempDetail in loadorderdetails)
                        {
                            // loadorderdetails2 keeps the lines that had a quantity, read before
                            // it is cleared, for the loading processor.
                            if (tempDetail.LOAD_QTY != 0)
                                loadorderdetails2.Add(tempDetail);
                            tempDetail.LOAD_QTY = 0;
                            tempDetail.LOAD_STATUS = LoadOrderStatus.New.ToString();

                            AutoFillModelData<load_order_detail>(tempDetail);

                        }
                    }

                    // The line changes are saved before the processor runs and before the
                    // remaining loaded lines are counted again.
                    _unitofWork.Commit(true);

                    if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10096"))
                    {
                        OrderLoadingProcessor processor = _unity.Resolve<OrderLoadingProcessor>();
                        processor.SetProcessData(loadorderdetails2);
                        processor.Cancel(loadId);
                    }

                    var loadstatus = _repo.Get<load_status>(s => s.ORDER_ID == loadId && s.STATUS == LoadOrderStatus.Load, false);
                    if (loadstatus != null)
                    {

                        loadstatus.EXECUTE_B_DATE = null;
                        loadstatus.EXECUTE_E_DATE = null;
                        loadstatus.EXECUTE_BY = string.Empty;
                        loadstatus.UPDATED_DATE = DateTime.Now;
                        loadstatus.UPDATED_BY = _user.UserID;
                    }

                    // The query runs after the commit, so it counts the lines still in Load. For
                    // example, if a load has 3 loaded lines and 1 is cancelled, 2 remain and the
                    // header becomes PartLoad; if all 3 are cancelled, it becomes New.
                    var loadorderdetails3 = _repo.GetByQuery<load_order_detail>(s => s.LOAD_ID == loadId && s.LOAD_STATUS == LoadOrderStatus.Load.ToString());


                    _loadorder.LOAD_STATUS = loadorderdetails3.Count > 0 ? LoadOrderStatus.PartLoad.ToString() : LoadOrderStatus.New.ToString();
                    _loadorder.UPDATED_BY = _user.UserID;
                    _loadorder.UPDATED_DATE = DateTime.Now;
                    // The header and Load-step changes are saved here, and then the transaction is
                    // committed.
                    _unitofWork.Commit(true);
                    tran.Commit();

                    // The operation log and the event are written only when the load has returned
                    // fully to New; a partial cancel writes neither.
                    if (loadorderdetails3.Count == 0)
                    {

                        _user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                        var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
                        //取消成功记录操作日志
                        OperationLogAsync(new List<string> { loadId }, "OutboundInfoService_000406", "LOAD_ORDER");

                        var messageDto = WmsAutoMapper.Mapper.Map<load_order, LoadOrderEditDTO>(_loadorder);
                        messageDto.LOAD_STATUS_CODE = SCM.WMS7.DTO.Enum.LoadOrderStatus.Load.ToString();
                        ScopedTask.Run(taskUnity =>
                       {
                           //事件记录处理放在异步线程中执行
                           MessageTool.SaveEventLog("WMS",
                               C.R("取消装车"),
                               JsonConvert.JsonSerializer(messageDto), _user, userssid, null, null, _loadorder.LOAD_ID, _loadorder.LOAD_ID, whModel);
                       });
                    }

                    return new SyncResult { WH_ID = "", DATA_ID = loadId, IS_OK = "Y" };
                }
                catch (Exception ex)
                {
                    // Unlike in CancelLoadById, Rollback and Reset are not wrapped here, so an
                    // error from either propagates instead of giving an "N" result.
                    tran.Rollback();
                    _unitofWork.Reset();
                    return new SyncResult { WH_ID = "", DATA_ID = loadId, IS_OK = "N", ERROR_MSG = string.Format(C.R("Outbound_000069"), loadId, ex.Message) };
                }
            }

        }

        /// <summary>
        /// A null list returns an empty result. Loads and lines for all ids are fetched once, and
        /// then each id is handled in its own transaction. An id whose load is missing or not
        /// Shipped gets an "N" entry.
        /// </summary>
        public List<SyncResult> CancelShipped(List<string> loadIds)
        {
            var result = new List<SyncResult>();
            _user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            var shipStatus = LoadOrderStatus.Shipped;
            var cancelStatus = LoadOrderStatus.Load;
            if (loadIds != null)
            {
                var loadOrders = _repo.GetByQuery<load_order>(n => loadIds.Contains(n.LOAD_ID));
                var loadOrderDetails = _repo.GetByQuery<load_order_detail>(n => loadIds.Contains(n.LOAD_ID));
                foreach (var loadId in loadIds)
                {
                    using (IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        var PickIds1 = "";

                        try
                        {
                            // The lookup uses the prefetched list, so an id with no matching load
                            // throws and is reported as "N".
                            var loadOrder = loadOrders.FirstOrDefault(n => n.LOAD_ID == loadId);
                            if (loadOrder == null)
                            {
                                throw new BusinessException(C.R("Outbound_000006"));
                            }
                            if (loadOrder.LOAD_STATUS != shipStatus.ToString())
                            {
                                throw new BusinessException(string.Format(C.R("Outbound_000077"), C.R("Outbound_000078"), C.R("Outbound_000079")));
                            }
                            // A load with no lines skips the shipping reversal and the line and
                            // container resets, but its status steps and header are still set back
                            // to Load.
                            var details = loadOrderDetails.Where(n => n.LOAD_ID == loadId).ToList();
                            if (details != null && details.Count > 0)
                            {
                                var pickIds = details.Select(n => n.PICK_ID).ToList();

                                // Shipping history rows are matched by the PICK_IDs of the load's
                                // lines, and each one is reversed. The first reversal that is not
                                // "Y" aborts the whole load.
                                var shippingDetailHistorys = _repo.GetByQuery<shipping_detail_history>(n => pickIds.Contains(n.PICK_ID));

                                // This collects the comma-joined SHIPPING_ORDER_IDs of the history
                                // rows, which are used after the commit to update order status.
                                PickIds1 = string.Join(",", shippingDetailHistorys.Select(n => n.SHIPPING_ORDER_ID).ToList());
                                foreach (var item in shippingDetailHistorys)
                                {
                                    var result2 = _outboundFunction.ExecuteCancelShippingInfo(_unity, _unitofWork, item, User.UserID);
                                    if (result2.IS_OK != "Y")
                                    {
                                        throw new BusinessException(result2.ERROR_MSG);
                                    }
                                }

                                // The reversals are saved before the lines are set back to Load.
                                _unitofWork.Commit(true);
                                foreach (var item in details)
                                {
                                    item.LOAD_STATUS = cancelStatus.ToString();
                                    AutoFillModelData<load_order_detail>(item);
                                }
                                // In LOAD_MODE "10", every shipping container on the lines is set
                                // back to Load, and the dates of its PartShipped and Shipped steps
                                // are cleared.
                                if (loadOrder.LOAD_MODE == "10")
                                {
                                    var ShippingContainerIds = details.Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
                                    var shippingContainers = _repo.GetByQuery<shipping_container>(n => ShippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID), true);
                                    var contaierStatus = new[] { ShippingContainerStatus.PartShipped, ShippingContainerStatus.Shipped };
                                    var shippingContainerStatus = _repo.GetByQuery<shipping_container_status>(s => ShippingContainerIds.Contains(s.ORDER_ID) && contaierStatus.Contains(s.STATUS), true);
                                    foreach (var shippingContainer in shippingContainers)
                                    {
                                        var subStatus = shippingContainerStatus.Where(s => s.ORDER_ID == shippingContainer.SHIPPING_CONTAINER_ID).ToList();
                                        shippingContainer.STATUS = ShippingContainerStatus.Load;
                                        AutoFillModelData(shippingContainer);

                                        foreach (var item in subStatus)
                                        {
                                            item.EXECUTE_B_DATE = null;
                                            item.EXECUTE_E_DATE = null;
                                            item.EXECUTE_BY = string.Empty;
                                            item.UPDATED_DATE = DateTime.Now;
                                            item.UPDATED_BY = User.UserID;
                                        }
                                    }
                                }

                            }

                            // Status steps are ordered by SEQ_NO. The steps after the Load step
                            // are cleared, up to and including the first Shipped step. For
                            // example, with New(1), Load(2), Shipped(3) and X(4), only step 3 is
                            // cleared. If there is no Load step, FindIndex returns -1 and nothing
                            // is cleared.
                            var loadstatuses = _repo.GetQueryableByQuery<load_status>(s => s.ORDER_ID == loadId).OrderBy(n => n.SEQ_NO).ToList();

                            var index = loadstatuses.FindIndex(n => n.STATUS == cancelStatus);

                            if (index >= 0 && index < loadstatuses.Count + 1)
                            {
                                for (int i = index + 1; i < loadstatuses.Count; i++)
                                {
                                    var loadstatusTemp = loadstatuses[i];
                                    loadstatusTemp.EXECUTE_B_DATE = null;
                                    loadstatusTemp.EXECUTE_E_DATE = null;
                                    loadstatusTemp.EXECUTE_BY = string.Empty;
                                    loadstatusTemp.UPDATED_DATE = DateTime.Now;
                                    loadstatusTemp.UPDATED_BY = User.UserID;
                                    if (loadstatusTemp.STATUS == shipStatus)
                                    {
                                        break;
                                    }
                                }

                            }

                            loadOrder.LOAD_STATUS = cancelStatus.ToString();
                            loadOrder.UPDATED_BY = User.UserID;
                            loadOrder.UPDATED_DATE = DateTime.Now;
                            // One commit saves the lines, the containers, the steps and the header
                            // together.
                            _unitofWork.Commit(true);



                            tran.Commit();

                            // The "Y" result is added right after the commit, before the logging
                            // and the order status update.
                            result.Add(new SyncResult { WH_ID = "", DATA_ID = loadId, IS_OK = "Y" });
                            //取消成功记录操作日志
                            OperationLogAsync(new List<string> { loadId }, "OutboundInfoService_000407", "LOAD_ORDER");

                            loadOrder.WH_ID = whModel.WH_GID;
                            var messageDto = WmsAutoMapper.Mapper.Map<load_order, LoadOrderEditDTO>(loadOrder);
                            messageDto.LOAD_STATUS_CODE = SCM.WMS7.DTO.Enum.LoadOrderStatus.Shipped.ToString();
                            ScopedTask.Run(taskUnity =>
                            {
                                //事件记录处理放在异步线程中执行
                                MessageTool.SaveEventLog("WMS",
                                        C.R("取消装车发货"),
                                        JsonConvert.JsonSerializer(messageDto), _user, userssid, null, null, loadOrder.LOAD_ID, loadOrder.LOAD_ID, whModel);
                            });

                            // Order status is updated only after the commit. Each shipping order
                            // id is sent with a preset "Y" result, and a failure is only logged,
                            // so the load's "Y" result stays.
                            if (!string.IsNullOrEmpty(PickIds1))
                            {
                                try
                                {
                                    var error = _outboundFunction.UpdateOrderStatus(PickIds1, OrderOptionStep.Shipping, true, PickIds1.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => new SyncResult { DATA_ID = s, IS_OK = "Y" }).ToList());
                                    if (!string.IsNullOrEmpty(error))
                                    {
                                        throw new BusinessException(error);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogEx.LogBusiness(C.R("Outbound_000080") + ex.Message);
                                }


                            }


                        }
                        catch (Exception ex)
                        {
                            // A failed rollback is logged and does not stop the loop. The "N"
                            // result carries the raw exception message, unlike the formatted
                            // Outbound_000069 message used by the other cancel methods.
                            try
                            {
                                tran.Rollback();
                                _unitofWork.Reset();
                            }
                            catch (Exception ex2)
                            {
                                LogEx.LogDebug(ex2.Message);
                            }
                            result.Add(new SyncResult { WH_ID = "", DATA_ID = loadId, IS_OK = "N", ERROR_MSG = ex.Message });
                        }
                    }


                }
            }
            return result;


        }
    }
}
