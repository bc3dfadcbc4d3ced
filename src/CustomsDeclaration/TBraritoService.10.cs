/*
 * Allocates and then picks outbound stock by SSCC case id, as one part of the partial service.
 * SSCCAllocate pairs receipt-history rows of one receipt and case with open order lines of the
 * same owner and case. It groups them by SKU and has DistributeService turn them into allocation
 * rows. It then runs AllocationProcessor once per order under per-order locks and one database
 * transaction, and recalculates the affected waves afterwards. SSCCPick validates the order lines
 * for the given orders and cases and runs PickProcessor per order. Inside a transaction it
 * attaches the pick details to a shipping container and part-picks it, and it recalculates waves
 * on a background task.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.DataProperty;
using Quantum.FrameWorkCore.DynamicSqlNs;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Entities;
using Quantum.FrameWorkCore.EFEx.Interfaces;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration;
using SCM.Common.CommonServiceFactory.Interfaces;
using SCM.WMS7.DTO.Custom;
using SCM.WMS7.DTO.Display;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.WebUI.DynamicSqlDataSource;
using System.Threading;
using Newtonsoft.Json;
using System.Web;
using Newtonsoft.Json.Linq;
using SCM.WMS7.DTO.Print.Flow;
using Autofac.Core;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service;
using Microsoft.AspNetCore.Http;
using SCM.Contract.Http;
using SCM.Http.HttpUtilNs;
using System.Net.Http;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.ApplicationService.Hangfire;
using SCM.WMS7.Service.Common.DataPrepare;
using SCM.WMS7.Service.IService;
using SCM.WMS7.ExcelTemplate;
using SCM.Common.CommonDTO.Edit;
using SCM.Common.MQ;
using TaskStatus = System.Threading.Tasks.TaskStatus;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Query;
using System.Transactions;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Outbound;
using Quantum.FrameWorkCore.EFEx.DataScope;
using FunctionStatusProxyService;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TBraritoService : BaseService, ITBraritoService, IAppService
    {
        /// <summary>
        /// SSCC分配
        /// </summary>
        /// <param name="receiptId">批次号</param>
        /// <param name="SSCC">集箱号</param>
        public void SSCCAllocate(string receiptId, string SSCC)
        {
            var distributeService = _unity.Resolve<DistributeService>();

            var allocationProcessor = _unity.Resolve<AllocationProcessor>();
            allocationProcessor.IsUsedNewUpdateOrder = true;

            // Order lines in any of these four statuses are left out of the query, so picked,
            // shipped, cancelled or closed lines are never reallocated.
            var invalidOrderStatus = new int[]
            {
                OrderStatus.Picked,
                OrderStatus.Shipped,
                CommonStatus.Cancelled,
                CommonStatus.Closed
            };

            var receiptDetails = _repo.GetQueryableByQuery<receipt_detail_history>(n => n.RECEIPT_ID == receiptId && n.CASE_ID == SSCC)
                                    .AsNoTracking().ToList();

            // An unknown receipt/case pair returns silently, before any lock, transaction or wave
            // update.
            if (receiptDetails.Count == 0)
            {
                return;
            }

            // Only the first row's owner is used to filter the order lines below.
            var ownerId = receiptDetails.First().OWNER_ID;

            var orderDetails = _repo.GetQueryableByQuery<shipping_order_detail>(n => n.OWNER_ID == ownerId
                                                                                && n.CASE_ID == SSCC
                                                                                && !invalidOrderStatus.Contains(n.ORDER_STATUS_SC))
                                               .ToList();

            // Runs before any lock is taken, so an exception here leaves nothing locked or
            // written.
            CheckSSCCMatch(SSCC, orderDetails, receiptDetails);

            var allocatedOrderIds = orderDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();

            // Keys are list instances compared by reference, so each SKU group is its own entry.
            // Example: lines for SKU A (2 lines) and SKU B (1 line) give two entries, each paired
            // with the receipt rows of the same SKU. A SKU with no receipt rows is paired with an
            // empty list.
            var matchDetailDict = new Dictionary<List<shipping_order_detail>, List<receipt_detail_history>>();

            var waveIds = new List<string>(allocatedOrderIds.Count);

            foreach (var group in orderDetails.GroupBy(n => n.SKU_ID))
            {
                var skuId = group.Key;

                var sameSkuOrderDetails = group.ToList();

                var sameSkuReceiptDetails = receiptDetails.Where(n => n.SKU_ID == skuId).ToList();

                matchDetailDict.Add(sameSkuOrderDetails, sameSkuReceiptDetails);
            }

            // Allocation rows are grouped by order so the processor runs once per order with only
            // that order's rows.
            var allocateDict = distributeService.BuildAllocatedDetails(matchDetailDict)
                                                .GroupBy(n => n.SHIPPING_ORDER_ID);
            //分配
            using (var lockManger = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Allocate"))
            {
                lockManger.SetWhId(_unity.GetWhGid());
                // One manager is re-initialised and locked for each order, tagged with the case
                // id. All orders are locked before the transaction opens.
                foreach (var orderId in allocatedOrderIds)
                {
                    lockManger.Init(orderId, otherInfoStr: $"CASE_ID:{SSCC}");
                    lockManger.Lock();
                }
                // A single transaction spans every order, so a failure on any order rolls back all
                // of them.
                using var trans = _unitOfWork.DataContext.Database.BeginTransaction();
                try
                {
                    foreach (var data in allocateDict)
                    {
                        var orderId = data.Key;
                        // The same processor instance is reused, so SetProcessData must be called
                        // before each Exceute.
                        allocationProcessor.SetProcessData(data.ToList());
                        allocationProcessor.Exceute(orderId);

                        // Order may be null. Each wave id is collected once even when several
                        // orders share it.
                        if (allocationProcessor.Order != null && !string.IsNullOrEmpty(allocationProcessor.Order.WAVE_ID) && !waveIds.Contains(allocationProcessor.Order.WAVE_ID))
                        {
                            waveIds.Add(allocationProcessor.Order.WAVE_ID);
                        }
                    }

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // A failing rollback is only logged, so the original exception is the one
                    // rethrown; the bare throw keeps its stack trace.
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception rex)
                    {
                        LogEx.LogDebug(rex.Message);
                    }
                    ex.LogError();
                    throw;
                }
            }

            //重算波次
            UpdateWave(waveIds);
        }

        public void SSCCPick(List<string> shippingOrderIds, List<string> SSCC, string shippingContainerId)
        {
            //查询所有待拣货数据
            var orderDetails = _repo.GetQueryableByQuery<shipping_order_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && SSCC.Contains(n.CASE_ID)).ToList();

            // All lines must share one owner because ClearLpnNo later uses the first line's owner.
            CheckOwnerUnique(orderDetails);

            // Besides reporting missing cases, this guarantees that orderDetails.First() further
            // down has a row.
            CheckHasSSCCDetails(orderDetails,SSCC);

            CheckSSCCDetailsVaild(orderDetails, SSCC);

            var containerService = _unity.Resolve<ShippingContainerService>();
            // The callback makes every generated container detail record the pick's case id as its
            // source container.
            containerService.GenerateCustomeizeContainerDetailFunc = GenerateSSCCContainerDetail;

            var pickProcessor = _unity.Resolve<PickProcessor>();
            var relatedData = _unity.Resolve<ShippingOrderRelatedData>();
            // This unit of work is committed inside the container transaction, just before the
            // transaction itself.
            var unitOfWork = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

            pickProcessor.IsUsedNewUpdateOrder = true;
            pickProcessor.SetRelatedData(relatedData);
            pickProcessor.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true });
            // Auto commit is turned off; the explicit commits in this method are the ones in the
            // container step.
            pickProcessor.DisabledAutoCommit();

            var allocatedOrderIds = orderDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();

            var waveIds = new List<string>(allocatedOrderIds.Count);

            var dataPrepare = _unity.Resolve<OutboundDataPrepare>();
            List<shipping_order> orders = new List<shipping_order>();
            List<shipping_process> processes = new List<shipping_process>();
            List<shipping_process_list> processLists = new List<shipping_process_list>();
            List<shipping_trade_partner> parters = new List<shipping_trade_partner>();
            List<shipping_transport> transports = new List<shipping_transport>();
            List<shipping_udf> udfs = new List<shipping_udf>();
            // Unlike orderDetails, which has no status filter, only pick rows still in New status
            // are loaded. They are grouped per order for the pick loop.
            var pickDetails = _repo.GetByQuery<shipping_pick_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && SSCC.Contains(n.CASE_ID) && n.ORDER_STATUS_SC==OrderStatus.New, true);
            var pickDetailDict = pickDetails.GroupBy(n => n.SHIPPING_ORDER_ID);

            // Init fills the six lists passed to it; the per-order related data below is read from
            // them.
            dataPrepare.Init(allocatedOrderIds, orders, processes, processLists, parters, transports, udfs, null, null, null, null, null, null);
            // Requires partner rows with exactly one distinct customer, because the container is
            // created for parters.First().CUSTOMER_ID.
            CheckHasMulitCustomer(parters, allocatedOrderIds);
            using (var lockManger = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick"))
            {
                lockManger.SetWhId(_unity.GetWhGid());
                // One lock per order and case pair: 2 orders with 3 cases give 6 Init/Lock calls
                // on the same manager.
                foreach (var orderId in allocatedOrderIds)
                {
                    foreach (var caseId in SSCC)
                    {
                        lockManger.Init(orderId, otherInfoStr: $"CASE_ID:{caseId}");
                        lockManger.Lock();
                    }
                }
                // The container lock is held across both the pick loop and the container
                // processing.
                using (var containerLocker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerPick", shippingContainerId))
                {
                    containerLocker.SetWhId(_unity.GetWhGid());
                    containerLocker.Lock();

                    // This per-order pick loop runs before the transaction below is opened.
                    foreach (var data in pickDetailDict)
                    {
                        var orderId = data.Key;

                        // The order is registered before its data is set. Each lookup is filtered
                        // to this order, and FirstOrDefault yields null when nothing matches.
                        relatedData.Register(orderId);

                        var order = orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId);
                        var process = processes.FirstOrDefault(n => n.ORDER_ID == orderId);
                        var processList = processLists.Where(n => n.ORDER_ID == orderId).ToList();
                        var parter = parters.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId);
                        var transport = transports.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId);
                        var udf = udfs.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId);
                        // Details come from the already loaded orderDetails list, matching the
                        // IsNotReloadDetail option set above.
                        relatedData.SetData(order, process, processList, null, orderDetails.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList(), null, null, parter, transport, udf);
                        pickProcessor.SetProcessData(data.ToList());
                        pickProcessor.Exceute(orderId);
                        if (pickProcessor.Order != null && !string.IsNullOrEmpty(pickProcessor.Order.WAVE_ID) && !waveIds.Contains(pickProcessor.Order.WAVE_ID))
                        {
                            waveIds.Add(pickProcessor.Order.WAVE_ID);
                        }
                    }
                    //处理容器
                    using var trans = _unitOfWork.DataContext.Database.BeginTransaction();
                    try
                    {
                        // Taking the first partner is sound here because CheckHasMulitCustomer has
                        // already proved there is a single customer.
                        containerService.SetData(shippingContainerId, parters.First().CUSTOMER_ID);
                        containerService.SetExtendInfo(_containerInfo);

                        //加在处理容器，因为容器要求先创建
                        containerService.Attached(pickDetails, true);

                        // Must follow Attached, because it reads containerService.Order.
                        ClearLpnNo(orderDetails.First().OWNER_ID, containerService);

                        containerService.PartPick();

                        // The unit-of-work changes are flushed before the database transaction
                        // commits.
                        unitOfWork.Commit();
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            trans.Rollback();
                        }
                        catch (Exception rex)
                        {
                            LogEx.LogDebug(rex.Message);
                        }
                        ex.LogError();
                        throw;
                    }
                }
            }

            // Waves are recalculated only after both lock scopes have closed, on a task with
            // warehouse context. The id list is passed as an object and cast back inside.
            if (waveIds.Count > 0)
            {
                new TaskContextWithWh(_unity).RunAsync((ids, taskUnity) =>
                  {
                      UpdateWave(ids as IEnumerable<string>);
                  }, waveIds);
            }
        }

        /// <summary>
        /// 清除lpnNo，如果非序列化
        /// </summary>
        private void ClearLpnNo(string ownerId, ShippingContainerService containerService)
        {
            // The LPN is cleared only when the container type is set, a SKU rule exists and its
            // IS_SERIAL is not "Y". Example: IS_SERIAL "N" or null clears the LPN, while a missing
            // rule leaves it unchanged.
            if (!string.IsNullOrEmpty(containerService.Order.SHIPPING_CONTAINER_TYPE))
            {
                var skuRule = _cacheOwnerInfo.GetSkuRule(ownerId, containerService.Order.SHIPPING_CONTAINER_TYPE);
                if (skuRule != null && !"Y".Equals(skuRule.IS_SERIAL))
                {
                    containerService.Order.LPN_NO = string.Empty;
                }
            }
        }

        private void CheckHasMulitCustomer(List<shipping_trade_partner> parters, List<string> orderIds)
        {
            // An empty partner list, or any partner with a blank customer, throws and lists all
            // the order ids.
            if (parters.Count == 0 || parters.Any(n => string.IsNullOrEmpty(n.CUSTOMER_ID)))
            {
                throw new BusinessException(string.Format(
                        "{0}[{1}]存在{2}为空".R(), "SHIPPING_ORDER_ID".R(), orderIds.Plain(), "CUSTOMER_ID".R()
                        ));
            }
            // Example: customers C1, C1 and C2 reduce to two distinct values, so the next check
            // throws.
            var customerIds = parters.Select(n => n.CUSTOMER_ID).Distinct().ToArray();
            if (customerIds.Length > 1)
            {
                throw new BusinessException(string.Format(
                    "{0}[{1}]存在多个{2}[{3}]".R(), "SHIPPING_ORDER_ID".R(),
                    orderIds.Plain(), "CUSTOMER_ID".R(), customerIds.Plain()
                    ));
            }
        }

        /// <summary>
        /// Plugged in as the container service's detail callback in SSCCPick.
        /// </summary>
        private void GenerateSSCCContainerDetail(shipping_container_detail containerDetail, shipping_pick_detail pick)
        {
            containerDetail.SHIPPING_FROM_CONTAINER_ID = pick.CASE_ID;
        }

        private void CheckOwnerUnique(List<shipping_order_detail> orderDetails)
        {
            // An empty list passes here; it is rejected by CheckHasSSCCDetails afterwards.
            var ownerIds = orderDetails.Select(n => n.OWNER_ID).Distinct().ToArray();
            if (ownerIds.Length > 1)
            {
                throw new BusinessException(
                    string.Format("出库订单存在不同的{1}[{0}]".R(), "OWNER_ID".R(), ownerIds.Plain())
                    );
            }
        }

        private void CheckHasSSCCDetails(List<shipping_order_detail> orderDetails, List<string> SSCC)
        {
            // Only emptiness is checked; cases matching no lines are not reported one by one.
            if (orderDetails.Count==0)
            {
                throw new BusinessException(string.Format("SSCC[{0}]出库明细不存在".R(), SSCC.Plain()));
            }
        }
    }
}
