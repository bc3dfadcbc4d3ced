/*
 * Loads and completes vehicle load orders. OneKeyLoad marks every open line of an order as loaded
 * and leaves the order PartLoad. CompleteLoad and LoadCompleteById then move a PartLoad order to
 * Load and stamp the end of its Load step. Completion queues an event message in a background
 * task. LoadCompleteById also handles several orders, reports a result per id, frees converge
 * locations left empty and starts a background release for the completed ids. The methods share
 * the _user, _repo, _unitofWork, whModel and udf members, and each call commits its own changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ConfigurationEx;
using SCM.WMS7.Model.InterfaceEntity;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebApp.Mvc;
using System.Threading.Tasks;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.Contract.WMS7.IService;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using Dapper;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Service.Common;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class LoadOrderService : BaseService, ILoadOrderService, IUdfEntity
    {
        /// <summary>
        /// 一键装车: loads every line of a New or PartLoad load order that is not loaded yet with
        /// its planned quantity (LOAD_QTY = PLAN_LOAD_QTY, status Load), starts the order's Load
        /// step and sets the order PartLoad, as a line-by-line load does (UpdateLoadOrderStatus),
        /// so that CompleteLoad can finish it.
        /// </summary>
        public void OneKeyLoad(load_order loadOrder, List<load_order_detail> loadOrderDetailList)
        {
            // A null order is refused before anything is read or written, so no line is touched.
            if (loadOrder == null)
                throw new BusinessException(String.Format(C.R("Outbound_000006")));
            // Only New and PartLoad orders are accepted, because a Load order has already been
            // completed by CompleteLoad or LoadCompleteById.
            if (loadOrder.LOAD_STATUS != LoadOrderStatus.New.ToString() && loadOrder.LOAD_STATUS != LoadOrderStatus.PartLoad.ToString())
                throw new BusinessException(string.Format("{0}," + C.R("Outbound_000063"), loadOrder.LOAD_ID));

            // The login user is stored in the shared _user field before the loop, because every
            // audit column written below reads it.
            _user = UserContext.GetLoginUser();
            var openStatus = new[] { LoadOrderStatus.New.ToString(), LoadOrderStatus.PartLoad.ToString() };
            // Lines already in Load status are skipped, so their recorded quantity and audit
            // columns stay as they were.
            foreach (var detail in loadOrderDetailList.Where(d => openStatus.Contains(d.LOAD_STATUS)))
            {
                // Any partial quantity is overwritten: a line planned for 12 with 5 already loaded
                // ends with LOAD_QTY 12.
                detail.LOAD_QTY = detail.PLAN_LOAD_QTY;
                detail.LOAD_STATUS = LoadOrderStatus.Load.ToString();
                detail.UPDATED_BY = _user.UserID;
                detail.UPDATED_DATE = DateTime.Now;
                _repo.Update(detail);
            }

            // The Load step row is looked up only to stamp its start time; a missing row is
            // tolerated here, unlike in CompleteLoad, which throws without it.
            var statusRecord = _repo.Get<load_status>(s => s.ORDER_ID == loadOrder.LOAD_ID && s.STATUS == LoadOrderStatus.Load, false);
            // The start time is written only when it is unset (null or DateTime.MinValue), so
            // repeated one-key loads keep the first start time.
            if (statusRecord != null && (statusRecord.EXECUTE_B_DATE == null || statusRecord.EXECUTE_B_DATE == default(DateTime)))
            {
                statusRecord.EXECUTE_B_DATE = DateTime.Now;
                statusRecord.EXECUTE_BY = _user.UserID;
                statusRecord.UPDATED_DATE = DateTime.Now;
                statusRecord.UPDATED_BY = _user.UserID;
                _repo.Update(statusRecord);
            }
            // LOAD_DATE and LOAD_BY record the first load only and are not overwritten on later
            // calls.
            if (null == loadOrder.LOAD_DATE)
            {
                loadOrder.LOAD_DATE = DateTime.Now;
                loadOrder.LOAD_BY = _user.UserID;
            }
            // The order is set to PartLoad, not Load, even when every line is now loaded, because
            // completion is left to CompleteLoad or LoadCompleteById, which both require PartLoad.
            loadOrder.LOAD_STATUS = LoadOrderStatus.PartLoad.ToString();
            _repo.Update(loadOrder);
            // Line, step and order updates are committed together in one unit of work.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 装车单完成
        /// </summary>
        /// <param name="loadOrder"></param>
        /// <param name="loadOrderStatusList"></param>
        /// <param name="loadOrderDetailList"></param>
        public void CompleteLoad(load_order loadOrder, List<load_status> loadOrderStatusList, List<load_order_detail> loadOrderDetailList)
        {
            // The session id is read here because the background event-log task below needs it
            // together with the user.
            _user = UserContext.GetLoginUser();
            string userssid = UserContext.GetUserSessionID();

            // The caller passes the order itself, so a null order is rejected before its status is
            // read.
            if (loadOrder == null)
                throw new BusinessException(String.Format(C.R("Outbound_000006")));

            //只允许部分装车状态，调用完成
            if (loadOrder.LOAD_STATUS != LoadOrderStatus.PartLoad.ToString())
            {
                throw new BusinessException(string.Format("{0}," + C.R("Outbound_000063"), loadOrder.LOAD_ID));
            }

            // The Load step row comes from the caller's list when one is given, so callers that
            // already loaded the rows save a query; otherwise it is read from the repository.
            var loadOrderStatus = (load_status)null;
            //查询装车单执行状态
            if (loadOrderStatusList == null)
            {
                loadOrderStatus = _repo.Get<load_status>(s => s.ORDER_ID == loadOrder.LOAD_ID && s.STATUS == LoadOrderStatus.Load);
            }
            else
            {
                loadOrderStatus = loadOrderStatusList.FirstOrDefault(s => s.STATUS == LoadOrderStatus.Load);
            }
            
            // The STATUS test also covers the repository path; either way a missing Load step row
            // stops completion, because its end time must be recorded.
            if (loadOrderStatus == null || loadOrderStatus.STATUS != LoadOrderStatus.Load)
            {
                throw new BusinessException(string.Format("{0}," + C.R("Outbound_000064"), loadOrder.LOAD_ID));
            }

            //查询所有装车明细
            if (loadOrderDetailList == null)
            {
                // Lines are queried only when the caller passed none; an empty list passes the
                // next check, so an order without lines can still complete.
                loadOrderDetailList = _repo.GetByQuery<load_order_detail>(d => d.LOAD_ID == loadOrder.LOAD_ID);
            }

            // Completion needs every line in Load status; one unloaded line aborts the call before
            // anything is written.
            if (loadOrderDetailList.Any(d => d.LOAD_STATUS != LoadOrderStatus.Load.ToString()))
            {
                throw new BusinessException(string.Format("{0}," + C.R("Outbound_000065"), loadOrder.LOAD_ID));
            }

            //更新装车单状态
            loadOrder.LOAD_STATUS = LoadOrderStatus.Load.ToString();
            // The order status and the step end time are changed together and committed in the
            // same unit of work below.
            loadOrder.UPDATED_BY = _user.UserID;
            loadOrder.UPDATED_DATE = DateTime.Now;

            _repo.Update<load_order>(loadOrder);

            // EXECUTE_E_DATE closes the step whose EXECUTE_B_DATE OneKeyLoad may have set.
            loadOrderStatus.EXECUTE_E_DATE = DateTime.Now;
            loadOrderStatus.EXECUTE_BY = _user.UserID;
            loadOrderStatus.UPDATED_DATE = DateTime.Now;
            loadOrderStatus.UPDATED_BY = _user.UserID;

            _repo.Update<load_status>(loadOrderStatus);

            // The commit happens before the message is built, so the external event is logged only
            // after the database change has succeeded.
            _unitofWork.Commit();

            //通知外部系统
            loadOrder.WH_ID = whModel.WH_GID;
            // WH_ID was replaced with the warehouse GID on the line above after the commit, so the
            // mapped message carries that GID.
            var messageDto = WmsAutoMapper.Mapper.Map<load_order, LoadOrderEditDTO>(loadOrder);
            messageDto.LOAD_STATUS_CODE = LoadOrderStatus.Load.ToString();
            // The event log is written in a scoped background task, so the caller does not wait
            // for it, and a failure inside it does not reach this method.
            ScopedTask.Run(taskUnity =>
            {
                MessageTool.SaveEventLog("WMS", C.R("Outbound_000066"), messageDto.JsonSerializer(false),
               _user, userssid, null, null, loadOrder.LOAD_ID, loadOrder.LOAD_ID,
                whModel);
            });
        }
        /// <summary>
        /// 装车完成
        /// </summary>
        /// <param name="loadIds"></param>
        /// <param name="loadStatus"></param>
        /// <param name="loadOrderCompletedRequest"></param>
        /// <returns></returns>
        public List<SyncResult> LoadCompleteById(List<string> loadIds, string loadStatus = "30", 
            LoadOrderCompletedRequest loadOrderCompletedRequest = null)
        {
            // One SyncResult is collected per id that completes or fails; failures do not stop the
            // remaining ids.
            var messages = new List<SyncResult>();
            _user = UserContext.GetLoginUser();
            string userssid = UserContext.GetUserSessionID();

            // A null or empty status falls back to the default "30", the value every line must
            // share for the order to complete.
            if (string.IsNullOrEmpty(loadStatus))
            {
                loadStatus = "30";
            }

            // Only ids whose completion was committed are collected here, for the background
            // converge release at the end.
            var loadIdList = new List<string>();
            if (loadIds != null)
            {
                for (int i = 0; i < loadIds.Count; i++)
                {
                    var loadid = loadIds[i];
                    // Each id runs in its own try block, so a business error on one order becomes
                    // an N result and processing moves to the next id.
                    try
                    {
                        var loadorder = _repo.GetByID<load_order>(loadid);
                        if (loadorder == null)
                            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Outbound_000006"));
                        if (loadorder.LOAD_STATUS != LoadOrderStatus.PartLoad.ToString())
                        {
                            throw new BusinessException(string.Format("{0}," + C.R("Outbound_000063"), loadorder.LOAD_ID));
                        }
                        //修改装车明细和装车单的状态
                        CheckCustomerShippingContainerCompleted(loadid);
                        var loadOrderDetails = GetDetails(loadid, null);
                        // The distinct line statuses decide the outcome: for example, lines with
                        // statuses {"30","30"} give ["30"], which matches the default.
                        var detailStatus = loadOrderDetails.Select(s => s.LOAD_STATUS).Distinct().ToList();
                        if (detailStatus != null)
                        {
                            // Mixed statuses, a single status different from loadStatus, or an
                            // order without lines skip completion, and no result entry is added
                            // for that id.
                            if (detailStatus.Count == 1 && detailStatus[0] == loadStatus)
                            {
                                var loadOrderStatus = _repo.Get<load_status>(s => s.ORDER_ID == loadid && s.STATUS == LoadOrderStatus.Load);
                                if (loadOrderStatus != null)
                                {
                                    loadOrderStatus.EXECUTE_E_DATE = DateTime.Now;
                                    loadOrderStatus.EXECUTE_BY = _user.UserID;
                                    loadOrderStatus.UPDATED_DATE = DateTime.Now;
                                    loadOrderStatus.UPDATED_BY = _user.UserID;
                                    _repo.Update<load_status>(loadOrderStatus);
                                }

                                // When loadStatus is "10", the lines are also moved to Load
                                // status, so that the order and its lines end up consistent.
                                if (loadStatus == "10") //取消装车时修改明细的状态
                                {
                                    foreach (var l in loadOrderDetails)
                                    {
                                        l.LOAD_STATUS = LoadOrderStatus.Load.ToString();
                                        l.UPDATED_BY = _user.UserID;
                                        l.UPDATED_DATE = DateTime.Now;
                                        _repo.Update<load_order_detail>(l);
                                    }
                                }
                                loadorder.LOAD_STATUS = LoadOrderStatus.Load.ToString();
                                loadorder.UPDATED_BY = _user.UserID;
                                loadorder.UPDATED_DATE = DateTime.Now;
                                // Values from the udf field with the "LOAD_" prefix are copied
                                // onto the order through Extend.
                                if (udf != null)
                                    loadorder.Extend(udf, "LOAD_");
                                if (loadOrderCompletedRequest != null)
                                {
                                    // Request values override order fields only when supplied: a
                                    // null weight or an empty vehicle or driver string leaves the
                                    // stored value in place.
                                    loadorder.TOTAL_NET_WGT = loadOrderCompletedRequest.TotalNetWgt == null
                                        ? loadorder.TOTAL_NET_WGT
                                        : loadOrderCompletedRequest.TotalNetWgt;

                                    if (!string.IsNullOrEmpty(loadOrderCompletedRequest.VinNumber))
                                    {
                                        loadorder.VIN_NUMBER = loadOrderCompletedRequest.VinNumber;
                                    }

                                    if (!string.IsNullOrEmpty(loadOrderCompletedRequest.DriverName))
                                    {
                                        loadorder.DRIVER_NAME = loadOrderCompletedRequest.DriverName;
                                    }

                                    if (!string.IsNullOrEmpty(loadOrderCompletedRequest.DriverTel))
                                    {
                                        loadorder.DRIVER_TEL = loadOrderCompletedRequest.DriverTel;
                                    }
                                }
                                _repo.Update<load_order>(loadorder);

                                this.OperationLog(new List<string>() { loadid },
                                    "装车完成",
                                    "LOAD_ORDER", true, true, _user);
                                messages.Add(new SyncResult
                                {
                                    WH_ID = "",
                                    DATA_ID = loadid,
                                    DATA_LINE_ID = "0",
                                    IS_OK = "Y",
                                    ERROR_MSG = ""
                                });
                                // Each order is committed on its own, so orders completed earlier
                                // stay completed if a later id fails.
                                _unitofWork.Commit(true);
                                loadIdList.Add(loadorder.LOAD_ID);
                                // The converge update runs after the commit; if it throws, the
                                // catch below adds an N result for an id that already has a Y
                                // result.
                                UpdateLocationConvergeStatus(loadorder.LOAD_ID);
                                #region MQ
                                //通知外部系统
                                loadorder.WH_ID = whModel.WH_GID;
                                var messageDto = WmsAutoMapper.Mapper.Map<load_order, LoadOrderEditDTO>(loadorder);
                                messageDto.LOAD_STATUS_CODE = LoadOrderStatus.Load.ToString();
                                // As in CompleteLoad, the event message is written in a background
                                // task that uses the captured user and session id.
                                ScopedTask.Run(taskUnity =>
                                {
                                    MessageTool.SaveEventLog("WMS", C.R("Outbound_000066"), messageDto.JsonSerializer(false),
                                        _user, userssid, null, null, loadorder.LOAD_ID, loadorder.LOAD_ID,
                                        whModel);
                                });
                                #endregion
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        messages.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = loadid,
                            DATA_LINE_ID = "0",
                            IS_OK = "N",
                            ERROR_MSG = String.Format(C.R("Outbound_000069"), loadid, ex.Message)
                        });
                    }
                }
            }

            // The release of unused converge locations runs in a started ScopedTask, with the
            // warehouse task context set inside it, only when at least one order completed.
            if (loadIdList.Count > 0)
            {
                var taskCotent = new Common.TaskContextWithWh(_unity);
                var task = new ScopedTask((d) =>
                {
                    taskCotent.SetTaskContext();
                    this.ReleaseUnusedLocationConverge(d as List<string>);
                }, loadIdList);
                task.Start();
            }
            return messages;
        }

        /// <summary>
        /// 检查装车单对应的订单是否已经全部装车
        /// </summary>
        /// <param name="loadid"></param>
        private void CheckCustomerShippingContainerCompleted(string loadid)
        {
            // The check is skipped entirely unless system setting SYS-10129 is switched on.
            if (!CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10129"))
            {
                return;
            }
            // The load plan links the order to its customers; an order without plan lines is
            // refused.
            var planDetailList = _repo.GetByQuery<load_plan_detail>(p => p.LOAD_ID == loadid);
            if (planDetailList == null || !planDetailList.Any())
            {
                throw new BusinessException(string.Format(C.R("LoadOrder_000001"), loadid));
            }
            var customerIds = planDetailList.Select(p => p.CUSTOMER_ID).Distinct().ToList();

            //若还存在发运容器没有完成装车，那么不允许装车完成
            var sClist = _repo.GetByQuery<shipping_container>(p => customerIds.Contains(p.CUSTOMER_ID)
                && p.STATUS < ShippingContainerStatus.Load);
            // The error names the first customer, in plan order, that still has such a container.
            foreach (var customerId in customerIds)
            {
                var sContainers = sClist.Where(p => p.CUSTOMER_ID == customerId).ToList();
                if (sContainers != null && sContainers.Any())
                {
                    throw new BusinessException(string.Format(C.R("LoadOrder_000002"), loadid, customerId));
                }
            }
        }

        /// <summary>
        /// Frees converge locations that no longer hold unloaded containers once an order is
        /// loaded, and commits through a child container's unit of work.
        /// </summary>
        private void UpdateLocationConvergeStatus(string loadId)
        {
            using (var scope = Tools.UnityTool.GetCreateChildContainer())
            {
                var taskUnity = scope.WorkContext as IWmsWorkContext;
                // The shipping containers come from the order's lines; with none, nothing is
                // changed.
                var scontainerIds = _repo.GetQueryableByQuery<load_order_detail>(o => o.LOAD_ID == loadId && !string.IsNullOrEmpty(o.SHIPPING_CONTAINER_ID)).Select(n => n.SHIPPING_CONTAINER_ID).Distinct().ToList();
                if (scontainerIds.Count > 0)
                {
                    var locationConvergeIds = _repo.GetQueryableByQuery<shipping_container>(s => scontainerIds.Contains(s.SHIPPING_CONTAINER_ID) && !string.IsNullOrEmpty(s.LOC_CONVERGE)).Select(n => n.LOC_CONVERGE).Distinct().ToList();

                    int?[] loadShipedStatus = new int?[] { ShippingContainerStatus.Load, ShippingContainerStatus.Shipped };
                    // These are the converge locations that still hold some other container not in
                    // Load or Shipped status; a container whose STATUS is null also counts,
                    // because null is not in the array.
                    var shipingids = _repo.GetQueryableByQuery<shipping_container>(s => locationConvergeIds.Contains(s.LOC_CONVERGE) && !scontainerIds.Contains(s.SHIPPING_CONTAINER_ID)
                     && !loadShipedStatus.Contains(s.STATUS)).Select(n => n.LOC_CONVERGE).Distinct().ToList();
                    // Example: the order's containers sit in L1 and L2, and another container at
                    // L1 is still below Load, so only L2 remains and is freed.
                    locationConvergeIds = locationConvergeIds.Except(shipingids).ToList();
                    if (locationConvergeIds.Count == 0)
                    {
                        return;
                    }
                    var convergeLocList = _repo.GetByQuery<location_converge>(l => locationConvergeIds.Contains(l.LOC_CONVERGE));
                    if (convergeLocList != null && convergeLocList.Count > 0)
                    {
                        convergeLocList.ForEach(q =>
                        {
                            q.LOC_CONVERGE_STATUS = LocConvergeStatus.Free;
                            _repo.Update<location_converge>(q);
                        });
                        // The commit goes through the child scope's unit of work wrapped around
                        // _unitofWork, because the order's own changes were already committed by
                        // the caller.
                        taskUnity.CR<UnitOfWork<Model.Models.scmwmsContext>>(_unitofWork).Commit(true);
                    }
                }
            }
        }
    }
}
