/*
 * Runs stockup picking for one shipping order and sends device-interactive tasks for stockups and
 * shipping containers. The full StockupPick takes a no-wait "Pick" lock on the order and, when an
 * LPN is given, a "ShippingContainerCreate" lock on that LPN. It then builds pick details per
 * order line and, inside one database transaction, runs allocation and then picking. With an LPN,
 * it also packs the picked goods into it and occupies the converge location. The short StockupPick
 * overload loads the order's open stockup rows and delegates to the full one, while
 * LoadLocConverge validates the converge location before any lock is taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Model;
using Quantum.FrameWorkCore.Util;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// Registers the request's operation and options on the task service resolved under the
        /// Stockup module name, sends the order with the stockup rows, and returns the task id that
        /// the service holds after SendTask.
        /// </summary>
        private string SendDeviceInteractiveStockupTask(
            DTO.Api.DeviceInteractiveTaskRequestDTO request,
            string shippingOrderId,
            List<shipping_stockup_detail> stockups
        )
        {
            CheckHasStockups(shippingOrderId, stockups);

            var service = unity.Resolve<SCM.WMS7.Service.Common.DeviceInteractiveTask.DeviceInteractiveTaskBase>((DTO.Enum.Module.Stockup).ToString());
            service.RegisterTaskInfo(request.Operation, request.Options);

            // The cache is registered with the order id before GetOrder is read, so the task
            // carries that order's data.
            var shippingReatedData = unity.Resolve<Service.Common.Cache.CacheShippingOrderRelatedData>();
            shippingReatedData.Register(shippingOrderId);
            // The operation name is fixed to "Stockup" here, whereas the container task passes
            // request.Operation.
            service.SendTask<shipping_order, List<shipping_stockup_detail>>("Stockup", shippingReatedData.GetOrder(), stockups);
            return service.DeviceInteractiveTaskId;
        }

        /// <summary>
        /// Sends whatever Order and Details the given container service already holds, so the
        /// caller must load them first; ResetToForNewTask runs only when the flag is set.
        /// </summary>
        private void SendDeviceInteractiveShippingContainerTask(
            ShippingContainerService shippingContainerService,
            DTO.Api.DeviceInteractiveTaskRequestDTO request,
            bool resetToForNewTask = false)
        {
            var service = unity.Resolve<SCM.WMS7.Service.Common.DeviceInteractiveTask.DeviceInteractiveTaskBase>((DTO.Enum.Module.ShippingContainer).ToString());
            service.RegisterTaskInfo(request.Operation, request.Options);

            service.SendTask<shipping_container, List<shipping_container_detail>>(request.Operation, shippingContainerService.Order, shippingContainerService.Details);

            if (resetToForNewTask)
            {
                service.ResetToForNewTask();
            }
        }

        /// <summary>
        /// 备货拣货
        /// </summary>
        /// <param name="shippingOrderId">发运单号</param>
        /// <param name="lpnNo">若不传入则不会灌装</param>
        public void StockupPick(
            string shippingOrderId,
            List<DTO.Api.ShippingWaveStockupDTO> stockups,
            List<string> serials,
            string lpnNo,
            string locConvergeId = null,
            DTO.Api.UDFSettingDTO pickUdfSetting = null)
        {
            location_converge locConverge = null;
            // The converge location is validated before any lock is taken, so an inactive or busy
            // location fails early; with no LPN passed, LoadLocConverge either returns the row or
            // throws.
            if (!string.IsNullOrEmpty(locConvergeId))
            {
                locConverge = LoadLocConverge(locConvergeId, null);
            }

            unity.Resolve<Common.CacheOwnerInfo>();

            // NoWait means a concurrent pick on the same order does not wait for this one; both
            // lock managers are released when their using blocks end.
            using (var order = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick", shippingOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                order.SetWhId(CommonMethod.GetWhGid(unity));
                order.Lock();

                // The manager is created even when lpnNo is empty, but Lock is called only when an
                // LPN is given.
                using (var container = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerCreate", lpnNo, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    container.SetWhId(CommonMethod.GetWhGid(unity));

                    var shippingReatedData = unity.Resolve<Service.Common.Cache.CacheShippingOrderRelatedData>();
                    shippingReatedData.Register(shippingOrderId);

                    if (!string.IsNullOrEmpty(lpnNo))
                    {
                        container.Lock();
                    }

                    var stockupProcessor = unity.Resolve<SCM.WMS7.Service.Common.Processor.StockupProcessor>();
                    var allocationProcessor = unity.Resolve<AllocationProcessor>();
                    var pickProcessor = unity.Resolve<PickProcessor>();

                    // Allocation and pick share the same order cache, so the pick step sees the
                    // order state left by allocation.
                    allocationProcessor.SetRelatedData(shippingReatedData);
                    allocationProcessor.SkipStep = OrderOptionStep.Pick;
                    allocationProcessor.IsUsedNewUpdateOrder = true;

                    pickProcessor.SetRelatedData(shippingReatedData);
                    pickProcessor.SetOptions(new Common.Processor.ShippingOrderOptions { IsNotReloadDetail = true, PickUdfSetting = pickUdfSetting });
                    pickProcessor.SkipStep = OrderOptionStep.Pick;
                    pickProcessor.SetIsProcessIgnoreStatus(true);
                    pickProcessor.IsUsedNewUpdateOrder = true;

                    var groupedStockups = stockups.GroupBy(n => n.ORDER_LINE_ID);
                    var shippingPickDetails = new List<ShippingPickDetailQueryDTO>();
                    foreach (var stockup in groupedStockups)
                    {
                        var orderDetailId = stockup.Key;
                        stockupProcessor.SetProcessData(shippingOrderId, (decimal)orderDetailId, true, true);
                        shippingPickDetails.AddRange(stockupProcessor.GeneratePickDetail(stockup.ToList(), true, true, false));
                    }

                    // Pick-detail generation above runs before the transaction; only allocation,
                    // pick, packing and occupancy run inside it.
                    var transaction = unitofWork.DataContext.Database.BeginTransaction();
                    try
                    {
                        allocationProcessor.SetProcessData(shippingPickDetails);
                        allocationProcessor.Exceute(shippingOrderId);

                        pickProcessor.SetStockups(stockups, null);
                        // Pick consumes the details produced by allocation, so allocation must run
                        // first.
                        pickProcessor.SetProcessData(allocationProcessor.PickDetails);
                        pickProcessor.Exceute(shippingOrderId);

                        if (!string.IsNullOrEmpty(lpnNo))
                        {
                            // 灌装
                            AttachedPackingAndAutoReviewed(lpnNo, shippingOrderId, pickProcessor.PickDetails, pickProcessor.Order.ORDER_STATUS_SC == OrderStatus.Picked, locConvergeId);

                            // locConverge is null here when no converge id was given.
                            OccupyLocConverge(locConverge, shippingReatedData, lpnNo);
                        }

                        // Pending unit-of-work changes are written inside the open transaction
                        // before it is committed, so a failure in either step reaches the rollback
                        // below.
                        unitofWork.Commit(true);
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        // A failing rollback is only logged at debug level, so the bare throw
                        // re-raises the original exception with its stack trace.
                        try { transaction.Rollback(); } catch (Exception _ex) { LogEx.LogDebug(_ex.Message); }
                        ex.LogError();
                        throw;
                    }
                    finally
                    {
                        transaction?.Dispose();
                    }
                }
            }
        }


        /// <summary>
        /// True only when the order has UDF data and SO_UDF11 equals "H".
        /// </summary>
        private bool IsIgnoreOccupy(SCM.WMS7.Service.Common.Cache.CacheShippingOrderRelatedData shippingReatedData)
        {
            return shippingReatedData.GetUdf() != null && shippingReatedData.GetUdf().SO_UDF11 == "H";
        }

        /// <summary>
        /// With an LPN, returns null when a container in New or Review status with that LPN already
        /// sits on this converge location. Otherwise it loads the row and throws a
        /// BusinessException unless the row exists, IS_ACTIVE is "Y" and its status is Free, Occupy
        /// or Partoccupy.
        /// </summary>
        private location_converge LoadLocConverge(string locConvergeId, string lpnNo = null)
        {
            if(!string.IsNullOrEmpty(lpnNo))
            {
                // 灌装的集合位上有包装容器，外部集成并发检核不严谨时可引起该CASE
                var shippingContainerService = unity.Resolve<IShippingContainerService>();

                var query = CommonMethod.BuildSearchParameters(
                    1, 
                    new ConditionItem
                    {
                        Field = "STATUS",
                        Method = QueryMethod.In,
                        Value = new[]{
                            DTO.Enum.ShippingContainerStatus.New,
                            DTO.Enum.ShippingContainerStatus.Review
                        }
                    },
                    new ConditionItem
                    {
                        Field = "LPN_NO",
                        Value = lpnNo
                    },
                    new ConditionItem
                    {
                        Field = "LOC_CONVERGE",
                        Value = locConvergeId
                    });
                if(shippingContainerService.Search(query).FirstOrDefault()!=null)
                {
                    return null;
                }
            }

            // A missing row falls through to the same exception as an inactive one.
            var locConverge = repo.Get<location_converge>(n => n.LOC_CONVERGE == locConvergeId);

            if (locConverge == null ||
                 locConverge.IS_ACTIVE != "Y" ||
                !(new[] { LocConvergeStatus.Free, LocConvergeStatus.Occupy, LocConvergeStatus.Partoccupy }).Contains(locConverge.LOC_CONVERGE_STATUS))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]数据不存在或未启用或非空闲、非占用状态"), 
                    C.R("LOC_CONVERGE"), 
                    locConvergeId));
            }

            return locConverge;
        }

        /// <summary>
        /// 备货拣货
        /// </summary>
        /// <param name="shippingOrderId">发运单号</param>
        /// <param name="lpnNo">若不传入则不会灌装</param>
        public void StockupPick(
            string shippingOrderId,
            string lpnNo,
            string locConverge)
        {

            // Stockup rows already in Stockup or Closed status are skipped, and the rest are
            // ordered by ORDER_LINE_ID.
            var completedStatus = new[]
            {
                OrderStockupStatus.Stockup,
                OrderStockupStatus.Closed,
            };

            var stockups = repo.GetQueryableByQuery<shipping_stockup_detail>(o => o.SHIPPING_ORDER_ID == shippingOrderId && !completedStatus.Contains(o.STOCKUP_STATUS_SC))
                                      .OrderBy(n => n.ORDER_LINE_ID)
                                      .ToList();

            // The rows are checked before they are converted, so the conversion only sees rows
            // that passed CheckHasStockups.
            CheckHasStockups(shippingOrderId, stockups);
            var stockupProcessor = unity.Resolve<StockupProcessor>();
            // Passes no serials and no pick UDF setting, and the locConverge argument is the
            // converge id, which the full overload validates.
            StockupPick(shippingOrderId, stockupProcessor.ToShippingWaveStockup(stockups), null, lpnNo, locConverge);
        }
    }
}
