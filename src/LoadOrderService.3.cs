/*
 * Removes load orders, or some of their detail lines, and returns the affected shipping containers
 * or pick lines to their state before loading. DeleteLoadOrder works from IDs it reads itself and
 * reports one SyncResult per ID. DeleteLoadDetails and LoadCompleted instead use the order and
 * detail list already held in the `_loadOrder` and `LoadOrderDetails` fields, so those must be set
 * first; DeleteLoadDetail does this through Init. In container mode (LOAD_MODE "10") the
 * containers go back to Review and their Load step timestamps are cleared. In every other mode the
 * IS_LOAD flag on the picked lines is set to "N". When setting SYS-10096 is on,
 * OrderLoadingProcessor.Cancel runs for each shipping order before the lines are removed.
 */
using Autofac;
using Autofac.Core;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.DAO;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ConfigurationEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.FrameWorkCoreEnum;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.Log;
using SCM.Contract.TMS7;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.Model;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork;
using SCM.EntityFramework;
using SCM.WMS7.Common.SysSetting;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.MapData;
using SCM.WMS7.DTO.MES;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.JobService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Repository;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace SCM.WMS7.Service
{
    public partial class LoadOrderService : BaseService, ILoadOrderService, IUdfEntity
    {
        #region 装车单删除
        /// <summary>
        /// 删除装车单
        /// </summary>
        /// <param name="loadIds"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteLoadOrder(List<string> loadIds)
        {
            // Each ID is handled on its own: any exception is caught and reported as IS_OK "N"
            // with its message, and the loop goes on with the next ID. An input of two IDs where
            // only the second is missing gives results Y then N.
            var results = new List<SyncResult>();
            foreach (var loadId in loadIds)
            {
                try
                {
                    // Checks run before the transaction opens, so a missing or non-New order only
                    // yields an "N" result and nothing is written.
                    var loadOrder = _repo.GetByID<load_order>(loadId);

                    if (loadOrder == null)
                    {
                        throw new BusinessException(C.R("Outbound_000006"));
                    }

                    if (loadOrder.LOAD_STATUS != LoadOrderStatus.New.ToString())
                    {
                        throw new BusinessException(string.Format("{0}," + C.R("Outbound_000060"), loadOrder.LOAD_ID));
                    }

                    // The details are read before the delete so that their container and pick IDs
                    // are still there for the rollback steps below.
                    var details = GetDetails(loadId);

                    var pickIdList = new List<string>();


                    // Everything for this ID, including the pick-line SQL update and the log,
                    // shares one database transaction. A failure in any step rolls all of it back.
                    IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction();
                    try
                    {

                        // Each entry pairs a table type with the column that is matched against
                        // loadId. The load_status rows match on ORDER_ID, and the detail and
                        // header rows match on LOAD_ID.
                        CommonMethod.Delete(_unity,
                                 new Dictionary<Type, string>()
                                 {
                                        { typeof(load_status), "ORDER_ID" },
                                        { typeof(load_order_detail), "LOAD_ID" },
                                        { typeof(load_order), "LOAD_ID" }
                                 },
                                loadId);

                        if (loadOrder.LOAD_MODE == "10")
                        {
                            //箱单模式
                            var containerids = details.Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
                            // The status rows are fetched only if at least one container still
                            // exists. Only the Load step of each container is touched.
                            var containerlist = _repo.GetByQuery<shipping_container>(q => containerids.Contains(q.SHIPPING_CONTAINER_ID));
                            if (containerlist != null && containerlist.Count > 0)
                            {
                                var containerStasuses = _repo.GetByQuery<shipping_container_status>(q => containerids.Contains(q.ORDER_ID) && q.STATUS == ShippingContainerStatus.Load);
                                foreach (var shippingContainer in containerlist)
                                {
                                    shippingContainer.LOAD_ID = string.Empty;
                                    shippingContainer.STATUS = ShippingContainerStatus.Review;
                                    AutoFillModelData(shippingContainer);
                                    _repo.Update<shipping_container>(shippingContainer);

                                    var containerStasus = containerStasuses.FirstOrDefault(f => f.ORDER_ID == shippingContainer.SHIPPING_CONTAINER_ID);
                                    if (containerStasus != null)
                                    {
                                        containerStasus.EXECUTE_B_DATE = null;
                                        containerStasus.EXECUTE_E_DATE = null;
                                        containerStasus.EXECUTE_BY = string.Empty;

                                        AutoFillModelData(containerStasus);
                                        _repo.Update(containerStasus);

                                    }
                                }
                            }
                        }
                        else
                        {
                            //出货单模式
                            pickIdList = details.Select(n => n.PICK_ID).ToList();
                        }

                        // Stays empty in container mode, so the pick update runs only for
                        // order-mode loads that had details.
                        if (pickIdList.Count > 0)
                        {
                            CommonMethod.ExecuteUpdateSqlCommand(_unitofWork, "shipping_pick_detail", new Dictionary<string, string>() { { "IS_LOAD", "N" } }, new Dictionary<string, List<string>>() { { "PICK_ID", pickIdList } });
                        }



                        OperationLog(new List<string> { loadId }, "OutboundInfoService_000401", "LOAD_ORDER");

                        // The unit of work saves the staged changes first. Only then does the
                        // outer transaction commit, so both the tracked updates and the direct SQL
                        // land together.
                        _unitofWork.Commit();

                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        throw ex;
                    }

                    results.Add(
                       new SyncResult()
                       {
                           DATA_ID = loadId,
                           IS_OK = "Y"
                       });
                }
                catch (Exception ex)
                {
                    // This records an error from either the validation or the rolled-back
                    // transaction. The exception is not rethrown, so the caller must inspect
                    // IS_OK.
                    results.Add(
                      new SyncResult()
                      {
                          DATA_ID = loadId,
                          IS_OK = "N",
                          ERROR_MSG = ex.Message
                      });
                }
            }
            return results;
        }
        #endregion

        #region 任务中转删除装车单
        /// <summary>
        /// 删除装车单明细
        /// </summary>
        public void DeleteLoadDetailsByTransfer(List<load_order_detail> details)
        {
            // This depends on the instance state loaded earlier. Unlike the other delete paths, it
            // requires the order to be a transfer order already in Load status.
            if (_loadOrder == null)
            {
                throw new BusinessException(C.R("Outbound_000006"));
            }

            if (_loadOrder.IS_TRANSFER != "Y")
            {
                throw new BusinessException(string.Format(C.R("Outbound_000061"), C.R("IS_TRANSFER")));
            }

            if (_loadOrder.LOAD_STATUS.IsNotIn(LoadOrderStatus.Load.ToString()))
            {
                throw new BusinessException(string.Format("{0}," + C.R("Outbound_000062"), _loadOrder.LOAD_ID));
            }

            // Passing true forwards the completion flag to UpdateLoadOrderStatus. The operation
            // log is written only after the details are removed.
            DeleteLoadDetails(details, true);

            OperationLog(new List<string> { _loadOrder.LOAD_ID }, "OutboundInfoService_000403", "LOAD_ORDER", true);

        }
        #endregion

        #region 删除装车单明细

        /// <summary>
        ///  删除装车单明细
        /// </summary>
        /// <param name="details"></param>
        public void DeleteLoadDetails(List<load_order_detail> details,bool isComplteStatus = false)
        {
            #region 调用外部程序执行删除前 #P9-6064

            // The cancel hook runs on the lines before they are deleted. Lines with a LOAD_QTY of
            // zero or less are skipped, and the rest are grouped so Cancel is called once per
            // SHIPPING_ORDER_ID.
            var oldLoadDetails = details;

            if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10096"))
            {
                //装车取消后自动启动任务
                var loadOrderProcessor = _unity.Resolve<OrderLoadingProcessor>();
                var processData = oldLoadDetails.Where(n => n.LOAD_QTY > 0).ToList();
                if (processData.Count > 0)
                {
                    //根据出货单分组
                    foreach (var group in processData.GroupBy(n => n.SHIPPING_ORDER_ID))
                    {
                        loadOrderProcessor.SetProcessData(group.ToList());
                        loadOrderProcessor.Cancel(group.Key);
                    }
                }
            }

            #endregion
            // This has no transaction of its own. It commits the unit of work twice and runs the
            // pick SQL last, so a caller wanting atomicity must supply the transaction.
            var pickIdList = new List<string>();

            foreach (var item in details)
            {
                // Each line is removed both from the repository and from the cached
                // LoadOrderDetails list, so the status and quantity recalculations below see only
                // the remaining lines.
                _repo.Delete(item);
                LoadOrderDetails.Remove(item);
            }

            // The mode is read from `_loadOrder`, not from the details, so `_loadOrder` must match
            // the lines being deleted.
            if (_loadOrder.LOAD_MODE == "10")
            {
                //箱单模式
                var containerids = details.Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
                var containerlist = _repo.GetByQuery<shipping_container>(q => containerids.Contains(q.SHIPPING_CONTAINER_ID));
                var containerdetaillist = _repo.GetByQuery<shipping_container_detail>(q => containerids.Contains(q.SHIPPING_CONTAINER_ID));
                var containerStasuses = _repo.GetByQuery<shipping_container_status>(q => containerids.Contains(q.ORDER_ID) && q.STATUS == ShippingContainerStatus.Load);
                // The loop runs over distinct container IDs, so a container with several deleted
                // lines is reset once. IDs with no container row are skipped.
                foreach (var item in containerids)
                {
                    var container = containerlist.FirstOrDefault(f => f.SHIPPING_CONTAINER_ID == item);
                    if (container != null)
                    {
                        container.LOAD_ID = string.Empty;
                        container.STATUS = ShippingContainerStatus.Review;
                        AutoFillModelData(container);
                        _repo.Update<shipping_container>(container);

                        var containerStasus = containerStasuses.FirstOrDefault(f => f.ORDER_ID == item);
                        if (containerStasus != null)
                        {
                            // The end date is always cleared. Because STATUS was set to Review
                            // just above, the start date and executor are cleared as well.
                            containerStasus.EXECUTE_E_DATE = null;
                            if (container.STATUS == ShippingContainerStatus.Review)
                            {
                                containerStasus.EXECUTE_B_DATE = null;
                                containerStasus.EXECUTE_BY = string.Empty;
                            }
                            AutoFillModelData(containerStasus);
                            _repo.Update(containerStasus);
                        }
                    }
                }
            }
            else
            {
                //出货单模式
                pickIdList = details.Select(n => n.PICK_ID).ToList();
            }

            // The deletions are saved before the header status and totals are recomputed, so those
            // steps see only the remaining lines.
            _unitofWork.Commit();

            //更新单据状态
            UpdateLoadOrderStatus(isComplteStatus);
            //更新单据总数量
            UpdateLoadOrderTotalQty();

            _unitofWork.Commit();

            if (pickIdList.Count > 0)
            {
                CommonMethod.ExecuteUpdateSqlCommand(_unitofWork, "shipping_pick_detail", new Dictionary<string, string>() { { "IS_LOAD", "N" } }, new Dictionary<string, List<string>>() { { "PICK_ID", pickIdList } });
            }
        }

        #endregion

        #region 按明细行删除装车明细
        /// <summary>
        /// 按明细行删除装车明细
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="lineIds"></param>
        public void DeleteLoadDetail(string loadId, List<decimal> lineIds)
        {
            // Unlike DeleteLoadOrder, this also accepts orders in PartLoad status, since loading
            // may already have started on other lines.
            var loadOrder = _repo.GetByID<load_order>(loadId);
            var pickIdList = new List<string>();
            if (loadOrder == null)
            {
                throw new BusinessException(C.R("Outbound_000006"));
            }

            if (loadOrder.LOAD_STATUS != LoadOrderStatus.New.ToString() && loadOrder.LOAD_STATUS != LoadOrderStatus.PartLoad.ToString())
            {
                throw new BusinessException(string.Format("{0}," + C.R("Outbound_000060"), loadOrder.LOAD_ID));
            }

            // Init loads the order state that the shared helpers rely on, such as
            // `LoadOrderDetails` and the status and total updates below.
            Init(loadId);

            var details = GetDetails(loadId, null);

            var deldetails = details.Where(w => lineIds.Contains(w.LINE_ID)).ToList();

            if (loadOrder.LOAD_MODE == "10")
            {
                //箱单模式
                var delcontainerids = deldetails.Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
                deldetails = details.Where(w => delcontainerids.Contains(w.SHIPPING_CONTAINER_ID)).ToList();
            }

            #region 调用外部程序执行删除前 #P9-6064

            var oldLoadDetails = deldetails;

            if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10096"))
            {
                //装车取消后自动启动任务
                var loadOrderProcessor = _unity.Resolve<OrderLoadingProcessor>();
                // Unlike DeleteLoadDetails, the processor here is set to not auto-commit and to
                // use the given process data before any Cancel call.
                loadOrderProcessor.SetIsAutoCommit(false);
                loadOrderProcessor.SetOptions(new LoadOrderOption()
                {
                    IsUseProcessData = true
                });
                var processData = oldLoadDetails.Where(n => n.LOAD_QTY > 0).ToList();
                if (processData.Count > 0)
                {
                    //根据出货单分组
                    foreach (var group in processData.GroupBy(n => n.SHIPPING_ORDER_ID))
                    {
                        loadOrderProcessor.SetProcessData(group.ToList());
                        loadOrderProcessor.Cancel(group.Key);
                    }
                }
            }

            #endregion

            foreach (var item in deldetails)
            {
                _repo.Delete(item);
                LoadOrderDetails.Remove(item);
            }

            if (loadOrder.LOAD_MODE == "10")
            {
                //箱单模式
                var containerids = deldetails.Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
                var containerlist = _repo.GetByQuery<shipping_container>(q => containerids.Contains(q.SHIPPING_CONTAINER_ID));
                var containerdetaillist = _repo.GetByQuery<shipping_container_detail>(q => containerids.Contains(q.SHIPPING_CONTAINER_ID));
                // All status steps of each container are read here, not just Load, because
                // GetPreviousStatus needs the earlier steps. The Load step is picked out again
                // further down.
                var containerStasuses = _repo.GetByQuery<shipping_container_status>(q => containerids.Contains(q.ORDER_ID));
                foreach (var item in containerids)
                {
                    var container = containerlist.FirstOrDefault(f => f.SHIPPING_CONTAINER_ID == item);
                    if (container != null)
                    {
                        var containerStasusesTmp = containerStasuses.Where(w => w.ORDER_ID == item).ToList();
                        container.LOAD_ID = string.Empty;
                        // When Option.IsBackLastStatus is set, the container returns to the last
                        // step it had started before Load. If no such step exists, it falls back
                        // to Review.
                        container.STATUS = !Option.IsBackLastStatus ? ShippingContainerStatus.Review : GetPreviousStatus(ShippingContainerStatus.Load, containerStasusesTmp) ?? ShippingContainerStatus.Review;
                        AutoFillModelData(container);
                        _repo.Update<shipping_container>(container);

                        var containerStasus = containerStasuses.FirstOrDefault(f => f.ORDER_ID == item && f.STATUS == ShippingContainerStatus.Load);
                        if (containerStasus != null)
                        {
                            containerStasus.EXECUTE_E_DATE = null;
                            containerStasus.EXECUTE_B_DATE = null;
                            containerStasus.EXECUTE_BY = string.Empty;

                            AutoFillModelData(containerStasus);
                            _repo.Update(containerStasus);
                        }
                    }
                }
            }
            else
            {
                //出货单模式
                pickIdList = deldetails.Select(n => n.PICK_ID).ToList();
            }

            // The transaction opens only after the deletes and updates have been staged. The first
            // Commit inside it saves them, so a later failure rolls them back along with
            // everything else.
            IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {


                _unitofWork.Commit();

                var detail = GetDetails(loadId);
                // Once the order has no lines left, its Load step is cleared and the order goes
                // back to New. This happens only if a Load status row exists; otherwise the order
                // status is not changed here.
                if (detail == null || detail.Count < 1)
                {
                    var stats = _repo.Get<load_status>(s => s.ORDER_ID == loadId && s.STATUS == LoadOrderStatus.Load);
                    if (stats != null)
                    {
                        stats.EXECUTE_E_DATE = null;
                        stats.EXECUTE_B_DATE = null;
                        stats.EXECUTE_BY = "";
                        stats.UPDATED_DATE = DateTime.Now;
                        stats.UPDATED_BY = _user.UserID;
                        _repo.Update(stats);

                        loadOrder.LOAD_STATUS = LoadOrderStatus.New.ToString();
                        _repo.Update(loadOrder);
                        _unitofWork.Commit();
                    }
                }
                else
                {
                    //更新单据状态
                    UpdateLoadOrderStatus();
                }
                //更新单据总数量
                UpdateLoadOrderTotalQty();


                _unitofWork.Commit();
                // In container mode pickIdList stays empty, so this update only affects order-mode
                // loads.
                if (pickIdList.Count > 0)
                {
                    CommonMethod.ExecuteUpdateSqlCommand(_unitofWork, "shipping_pick_detail", new Dictionary<string, string>() { { "IS_LOAD", "N" } }, new Dictionary<string, List<string>>() { { "PICK_ID", pickIdList } });
                }
                OperationLog(new List<string> { loadId }, "OutboundInfoService_000402", "LOAD_ORDER", true);

                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw ex;
            }
        }
        #endregion

        /// <summary>
        /// Loads the completed.
        /// </summary>
        public void LoadCompleted()
        {
            // This passes the order and detail list held in the instance fields, with null as the
            // second argument, so Init or an equivalent must have run first.
            CompleteLoad(_loadOrder, null, LoadOrderDetails);
        }


        /// <summary>
        /// The status a container had before currentStatus: of its status steps, the last one
        /// (by SEQ_NO) before the currentStatus step that was reached (has a start date); null
        /// when there is none.
        /// </summary>
        private int? GetPreviousStatus(int currentStatus, List<shipping_container_status> statuses)
        {
            // A missing current step leaves `current` null, and then any started step other than
            // currentStatus can qualify. With steps A (SEQ 1, started), B (SEQ 2, started) and
            // Load (SEQ 3), the method returns B. If B was never started, it returns A.
            var current = statuses.FirstOrDefault(s => s.STATUS == currentStatus);
            return statuses
                .Where(s => s.STATUS != currentStatus && (current == null || s.SEQ_NO < current.SEQ_NO) && s.EXECUTE_B_DATE != null)
                .OrderByDescending(s => s.SEQ_NO)
                .Select(s => (int?)s.STATUS)
                .FirstOrDefault();
        }

        /// <summary>
        /// Sets the containers containerIds to status and stamps the start and end of that status
        /// step of each (the reverse of what cancelling a load clears).
        /// </summary>
        private void UpdateShippingContainerStatus(List<string> containerIds, int status)
        {
            // Containers with no status row for this step still get their STATUS updated.
            var containers = _repo.GetByQuery<shipping_container>(q => containerIds.Contains(q.SHIPPING_CONTAINER_ID));
            var containerStatuses = _repo.GetByQuery<shipping_container_status>(q => containerIds.Contains(q.ORDER_ID) && q.STATUS == status);
            foreach (var container in containers)
            {
                container.STATUS = status;
                AutoFillModelData(container);
                _repo.Update(container);

                var containerStatus = containerStatuses.FirstOrDefault(f => f.ORDER_ID == container.SHIPPING_CONTAINER_ID);
                if (containerStatus != null)
                {
                    // An existing start date is kept, while the end date and executor are always
                    // overwritten with the current time and user.
                    containerStatus.EXECUTE_B_DATE = containerStatus.EXECUTE_B_DATE ?? DateTime.Now;
                    containerStatus.EXECUTE_E_DATE = DateTime.Now;
                    containerStatus.EXECUTE_BY = _user.UserID;
                    AutoFillModelData(containerStatus);
                    _repo.Update(containerStatus);
                }
            }
        }
    }
}
