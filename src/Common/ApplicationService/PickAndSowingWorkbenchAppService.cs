/*
 * Drives a pick-and-sow workbench. Each public operation takes a warehouse-scoped lock keyed by
 * the workbench and gets a workbench service through GetService. It configures that service in the
 * order Init, SetDataSourceFactory, SetOptions (where used) and SetOrderId, runs one action, and
 * commits. The data source factory and the launch processes live in fields of this instance, so
 * values set or filled on one call carry over to later calls. Enqueue uses its own lock name, and
 * every other operation shares "PickAndSowingWorkbenchProcessing". Pick and PickAndSowing hand
 * wave updates and event messages to Commit as a callback.
 */
using Quantum.Applications.Process.GenerateData;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Options;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Workbench;
using SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing;
using SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataSource;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class PickAndSowingWorkbenchAppService : AppServiceBase
    {
        /// <summary>
        /// Set through SetLaunchGenerateDataProcess; without it Launch takes the workbench's waiting orders
        /// (PickAndSowingLaunchGenerateDataProcess).
        /// </summary>
        private IGenerateDataProcessNew<List<string>> launchGenerateDataProcess;
        /// <summary>
        /// Set through SetLaunchAdditionProcess; Launch runs it when one is set, as Pick runs its addition process.
        /// </summary>
        private IDataProcessor<string> launchAdditionProcess;
        /// <summary>
        /// Either supplied by SetDataSourceFactory or filled once by GetService. After that it is
        /// reused by every later call on this instance.
        /// </summary>
        private IDataSourceFactory dataSourceFactory;

        /// <summary>
        /// To take effect this must be called before the first Launch on this instance, since
        /// Launch only builds its default process while the field is null.
        /// </summary>
        public void SetLaunchGenerateDataProcess(
            IGenerateDataProcessNew<List<string>> launchGenerateDataProcess)
        {
            this.launchGenerateDataProcess = launchGenerateDataProcess;
        }

        public void SetLaunchAdditionProcess(IDataProcessor<string> launchAdditionProcess)
        {
            this.launchAdditionProcess = launchAdditionProcess;
        }

        /// <summary>
        /// A factory set here is used as it is; GetService does not call Init on it.
        /// </summary>
        public void SetDataSourceFactory(IDataSourceFactory dataSourceFactory)
        {
            this.dataSourceFactory = dataSourceFactory;
        }

        public PickAndSowingWorkbenchAppService(
            IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork,
            unitOfWorkWrap)
        {
        }


        /// <summary>
        /// Enqueue is the only operation locked under "PickAndSowingWorkbenchEnqueue", so it does
        /// not share a lock key with the processing operations.
        /// </summary>
        public void Enqueue(string workbench, PickAndSowingWorkbenchOptions options = null)
        {
            using (var lm =
                FunctionStatusProxyService.QuantumLockManagerProxy
                    .GetQuantumLockManager<PickAndSowingWorkbenchOperationDesc>(
                        "PickAndSowingWorkbenchEnqueue", workbench
                    ))
            {
                lm.SetWhId(CommonMethod.GetWhGid(unity));
                lm.Lock();
                // GetService has to run before the factory is passed on, because it is what fills
                // dataSourceFactory when none was set.
                var service = GetService();
                service.Init(workbench);
                service.SetDataSourceFactory(dataSourceFactory);
                service.SetOptions(options);
                // CheckExist runs before any order is queued. Each waiting order then reuses the
                // same service with only the order id changed.
                service.CheckExist();
                foreach (var orderId in service.GetWaitingEnqueueOrderIds())
                {
                    service.SetOrderId(orderId);
                    service.Enqueue();
                }

                // All enqueued orders are committed together in one Commit.
                this.Commit();
            }
        }

        /// <summary>
        /// Pending, Restart, Delete, Pick and PickAndSowing pass LockCondition.NoWait. Enqueue,
        /// Launch and ChangeContainer use the default lock condition.
        /// </summary>
        public void Pending(string workbench, string orderId,
            PickAndSowingWorkbenchOptions options = null)
        {
            using (var lm =
                FunctionStatusProxyService.QuantumLockManagerProxy
                    .GetQuantumLockManager<PickAndSowingWorkbenchOperationDesc>(
                        "PickAndSowingWorkbenchProcessing", workbench, null,
                        FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait
                    ))
            {
                lm.SetWhId(CommonMethod.GetWhGid(unity));
                lm.Lock();
                var service = GetService();
                service.Init(workbench);
                service.SetDataSourceFactory(dataSourceFactory);
                service.SetOptions(options);
                service.SetOrderId(orderId);
                service.Pending();
                this.Commit();
            }
        }

        public void Restart(string workbench, string orderId,
            PickAndSowingWorkbenchOptions options = null)
        {
            using (var lm =
                FunctionStatusProxyService.QuantumLockManagerProxy
                    .GetQuantumLockManager<PickAndSowingWorkbenchOperationDesc>(
                        "PickAndSowingWorkbenchProcessing", workbench, null,
                        FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait
                    ))
            {
                lm.SetWhId(CommonMethod.GetWhGid(unity));
                lm.Lock();
                var service = GetService();
                service.Init(workbench);
                service.SetDataSourceFactory(dataSourceFactory);
                service.SetOptions(options);
                service.SetOrderId(orderId);
                service.Restart();
                this.Commit();
            }
        }

        public void Delete(string workbench, string orderId,
            PickAndSowingWorkbenchOptions options = null)
        {
            using (var lm =
                FunctionStatusProxyService.QuantumLockManagerProxy
                    .GetQuantumLockManager<PickAndSowingWorkbenchOperationDesc>(
                        "PickAndSowingWorkbenchProcessing", workbench, null,
                        FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait
                    ))
            {
                lm.SetWhId(CommonMethod.GetWhGid(unity));
                lm.Lock();
                var service = GetService();
                service.Init(workbench);
                service.SetDataSourceFactory(dataSourceFactory);
                service.SetOptions(options);
                service.SetOrderId(orderId);
                service.Delete();
                this.Commit();
            }
        }

        /// <summary>
        /// Launch gets its order ids from launchGenerateDataProcess, launches each one in turn, and
        /// then gives the whole list to the addition process.
        /// </summary>
        public void Launch(string workbench, PickAndSowingWorkbenchOptions options = null)
        {
            using (var lm =
                FunctionStatusProxyService.QuantumLockManagerProxy
                    .GetQuantumLockManager<PickAndSowingWorkbenchOperationDesc>(
                        "PickAndSowingWorkbenchProcessing", workbench
                    ))
            {
                lm.SetWhId(CommonMethod.GetWhGid(unity));
                lm.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                var service = GetService();
                service.Init(workbench);
                service.SetDataSourceFactory(dataSourceFactory);
                service.SetOptions(options);
                // The default process is stored in the field, so later Launch calls reuse it with
                // the service and maximum quantity from the first call. When options is null that
                // quantity is 0.
                if (launchGenerateDataProcess == null)
                {
                    var process = this.unity.Resolve<PickAndSowingLaunchGenerateDataProcess>();
                    process.Init(service, options?.MaxProcessingOrderQty ?? 0);
                    launchGenerateDataProcess = process;
                }
                var orderIds = launchGenerateDataProcess.GetProcessData();
                foreach (var orderId in orderIds)
                {
                    service.SetOrderId(orderId);
                    service.Launch();
                }

                // The addition process runs only when one was set, and it receives every order id
                // launched in this call.
                launchAdditionProcess?.Exceute(orderIds);
                this.Commit();
            }
        }

        /// <summary>
        /// Unlike the other operations, this one never calls SetOptions, so the service changes the
        /// container without options.
        /// </summary>
        public void ChangeContainer(string workbench, string orderId,
            SowingGridPortDTO sowingGridPort)
        {
            using (var lm =
                FunctionStatusProxyService.QuantumLockManagerProxy
                    .GetQuantumLockManager<PickAndSowingWorkbenchOperationDesc>(
                        "PickAndSowingWorkbenchProcessing", workbench
                    ))
            {
                lm.SetWhId(CommonMethod.GetWhGid(unity));
                lm.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                var service = GetService();
                service.Init(workbench);
                service.SetDataSourceFactory(dataSourceFactory);
                service.SetOrderId(orderId);
                service.ChangeContainer(sowingGridPort);
                this.Commit();
            }
        }

        /// <summary>
        /// pickInfo must not be null, because its Sowings are read to build the call.
        /// </summary>
        public void Pick(string workbench, string orderId, OrderPickAndSowingDTO pickInfo,
            List<OrderPickQtyDTO> cancelInfos, string containerLpnNo,
            PickAndSowingWorkbenchOptions options = null)
        {
            using (var lm =
                FunctionStatusProxyService.QuantumLockManagerProxy
                    .GetQuantumLockManager<PickAndSowingWorkbenchOperationDesc>(
                        "PickAndSowingWorkbenchProcessing", workbench, null,
                        FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait
                    ))
            {
                lm.SetWhId(CommonMethod.GetWhGid(unity));
                lm.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                var service = GetService();
                service.Init(workbench);
                service.SetDataSourceFactory(dataSourceFactory);
                service.SetOptions(options);
                service.SetOrderId(orderId);
                // The returned shipping order ids are later used to update waves.
                var shippingOrderIds =
                    service.Pick(pickInfo, pickInfo.Sowings, cancelInfos);

                // Runs only when the addition process field is set, and it runs before Commit.
                additionProcess?.Exceute();
                
                // The callback given to Commit updates the waves of the picked shipping orders and
                // then sends the event messages.
                this.Commit(() =>
                {
                    UpdateWave(shippingOrderIds);
                    SendEventMessage();
                });
            }
        }

        /// <summary>
        /// Works like Pick, but also passes containerLpnNo to the workbench service.
        /// </summary>
        public void PickAndSowing(string workbench, string orderId,
            OrderPickAndSowingGridPortDTO pickInfo, List<OrderPickQtyDTO> cancelInfos,
            string containerLpnNo, PickAndSowingWorkbenchOptions options = null)
        {
            using (var lm =
                FunctionStatusProxyService.QuantumLockManagerProxy
                    .GetQuantumLockManager<PickAndSowingWorkbenchOperationDesc>(
                        "PickAndSowingWorkbenchProcessing", workbench, null,
                        FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait
                    ))
            {
                lm.SetWhId(CommonMethod.GetWhGid(unity));
                lm.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                var service = GetService();
                service.Init(workbench);
                service.SetDataSourceFactory(dataSourceFactory);
                service.SetOptions(options);
                service.SetOrderId(orderId);
                var shippingOrderIds =
                    service.PickAndSowing(pickInfo, pickInfo.Sowings, cancelInfos,
                        containerLpnNo);

                additionProcess?.Exceute();
                
                this.Commit(() =>
                {
                    UpdateWave(shippingOrderIds);
                    SendEventMessage();
                });
            }
        }

        /// <summary>
        /// 更新拣货订单所在波次的状态（OutboundCommonMethod 按订单找到其波次）
        /// </summary>
        private void UpdateWave(IEnumerable<string> shippingOrderIds)
        {
            var commonMethod = this.unity.Resolve<SCM.WMS7.Service.Outbound.OutboundCommonMethod>();
            // Distinct stops an order from being updated twice. For example, ["A","B","A"] leads
            // to two UpdateWaveStatus calls. A null sequence throws.
            foreach (var shippingOrderId in shippingOrderIds.Distinct())
            {
                commonMethod.UpdateWaveStatus(shippingOrderId, string.Empty, null, this.unity, true);
            }
        }

        /// <summary>The workbench service this application service drives.</summary>
        private IPickAndSowingWorkbenchService GetService()
        {
            // Unless a caller set another factory, the workbench takes its orders from the shipping
            // orders (ShippingOrderDataSource, the data source the tree implements) through the
            // registered factory.
            if (dataSourceFactory == null)
            {
                dataSourceFactory = this.unity.Resolve<IDataSourceFactory>();
                dataSourceFactory.Init(typeof(ShippingOrderDataSource));
            }
            // Every public operation configures whatever this returns before using it, so none of
            // them depends on settings left over from an earlier call.
            return this.unity.Resolve<IPickAndSowingWorkbenchService>();
        }
    }
}
