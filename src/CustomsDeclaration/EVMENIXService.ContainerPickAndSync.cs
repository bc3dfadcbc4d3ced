using FunctionStatusProxyService;
using SCM.WMS7.Service;
using SCM.WMS7.Service.CustomsDeclaration.CFB;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    using FrameWorkV6.Core;

    using Microsoft.EntityFrameworkCore.Storage;

    using Newtonsoft.Json;

    using Quantum.DTO;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using Quantum.FrameWorkCore.EFEx.Event;
    using Quantum.FrameWorkCore.EFEx.Representation;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.Log;

    using SCM.WMS7.BusLogic.Configration.Service;
    using SCM.WMS7.BusLogic.RoleManagement.Service;
    using SCM.WMS7.BusLogic.WMSService.Inbound;
    using SCM.WMS7.BusLogic.WMSService.Outbound.ShippingWave;
    using SCM.WMS7.Contract.WMS7;
    using SCM.WMS7.Contract.WMS7.ClassMap.BaseInfo;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Api.CustomsDeclaration.EVMENIX;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.View;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.ApplicationService;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.Common.Processor.OrderProcessor;
    using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
    using SCM.WMS7.Service.CustomsDeclaration.EVMENIX;
    using SCM.WMS7.Service.Inbound;
    using SCM.WMS7.Service.IService;
    using SCM.WMS7.Service.Outbound;
    using SCM.WMS7.Service.Tools;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;

    /// <summary>
    /// cfb业务
    /// </summary>
    public partial class EVMENIXService : AppServiceBase
    {
        public EVMENIXService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        private CrudRepositoryBase repo => this.Unity.Resolve<CrudRepositoryBase>();

        /// <summary>
        /// 判断门店总拣标签是否有对应门店拣货任务，有正常拣，没有报错
        /// </summary>
        /// <param name="shippingContainerId">门店托盘码</param>
        /// <param name="label">总拣标签</param>
        public void CheckContainer(string shippingContainerId, string label)
        {
            var shippingContainer = this.repo
                .Get<shipping_container>(
                    n => n.SHIPPING_CONTAINER_ID == shippingContainerId,
                    false);

            if (shippingContainer == null)
            {
                throw new BusinessException("门店托盘码" + shippingContainerId + "不存在");
            }

            // A closed container is reported as already picked and cannot take more goods.
            if (shippingContainer.STATUS == ShippingContainerStatus.Closed)
            {
                throw new BusinessException("门店托盘码" + shippingContainerId + "已拣货");
            }

            // The customer id is required because the pick-list check below matches on it.
            if (string.IsNullOrEmpty(shippingContainer.CUSTOMER_ID))
            {
                throw new BusinessException("门店托盘码" + shippingContainerId + "门店信息不能为空");
            }

            // ALLOCATED_QTY > 0 means the label still has quantity allocated to this store. A
            // label whose tasks are all picked fails here.
            if (!this.repo.GetQueryableByQuery<v_shipping_pick_list>(n =>
                        n.TO_LPN_ID == label
                        && n.CUSTOMER_ID == shippingContainer.CUSTOMER_ID
                        && n.ALLOCATED_QTY > 0)
                    .Any())
            {
                throw new BusinessException("该门店总拣标签" + label + "没有可分货任务");
            }
        }

        /// <summary>
        /// 司机侧按SKU生成拣货任务并配货
        /// </summary>
        /// <param name="label">总拣标签</param>
        /// <param name="customerId">门店编号</param>
        /// <param name="skuId">sku号</param>
        /// <param name="isCreateContainer">是否需要新建门店托盘码</param>
        /// <param name="shippingContainerId">门店托盘码</param>
        /// <param name="pickedQty">已拣数量</param>
        /// <returns>门店托盘码</returns>
        public string ContainerPickBySku(string label, string customerId, string skuId, bool isCreateContainer, string shippingContainerId, decimal pickedQty)
        {
            var pickAppService = this.Unity.Resolve<PickAppService>();
            var generatedProcess = this.Unity.Resolve<ContainerPickBySkuGenerateDataProcess>();
            var contanierProcess = this.Unity.Resolve<ContainerPickBySkuPrePickProcess>();
            contanierProcess.Init(label, customerId, isCreateContainer, shippingContainerId, pickedQty);
            // The returned id replaces the argument, so a container created here (when
            // isCreateContainer is set) is the one used for the data process, the lock and the
            // return value.
            shippingContainerId = contanierProcess.CreateShippingContainer();
            contanierProcess.Exceute();

            // 数据处理
            generatedProcess.Init(label, customerId, shippingContainerId, pickedQty, skuId);

            // 设置过程
            pickAppService.SetGenerateProcess(generatedProcess);

            // 设置后续处理过程
            pickAppService.SetAdditionalProcess(generatedProcess);

            // The lock is keyed by the container id and only covers ManualPick. The pre-pick step
            // above runs unlocked. With NoWait, a second pick on the same container is not queued
            // behind the first.
            using (var quantumLock =
                   QuantumLockManagerProxy.GetQuantumLockManager<ContainerOperationDesc>(
                       FunctionName.ContainerPick.ToString(),
                       shippingContainerId,
                       lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
            {
                quantumLock.SetWhId(this.Unity.GetWhGid());
                quantumLock.Lock();
                pickAppService.ManualPick(generatedProcess.ShippingOrderIds, skuId);
            }

            // This may differ from the shippingContainerId passed in, so callers should use the
            // returned value.
            return shippingContainerId;
        }

        /// <summary>
        /// 关托：没有分货任务后
        /// </summary>
        /// <param name="shippingContainerId">门店托盘码</param>
        public void CloseContainer(string shippingContainerId)
        {
            var shippingContainerServiceicc = this.Unity.Resolve<ShippingContainerService>();
            // Only RFPick-mode containers match. A container in any other pick mode gets the same
            // "does not exist" error.
            var container = this.repo
            .Get<shipping_container>(
                n => n.SHIPPING_CONTAINER_ID == shippingContainerId
                    && n.PICK_MODE == ShippingContainerPickMode.RFPick,
                false);
            var hasPickDetails = this.repo
                .GetQueryableByQuery<shipping_container_detail>(
                    n => n.SHIPPING_CONTAINER_ID == shippingContainerId,
                    false);
            if (container == null)
            {
                throw new BusinessException("门店托盘码" + shippingContainerId + "不存在");
            }

            // A container with no detail rows cannot be closed, so an empty pallet is never marked
            // picked.
            if (!hasPickDetails.Any())
            {
                throw new BusinessException("门店托盘码" + shippingContainerId + "还未拣货不允许关托");
            }

            // 关托
            shippingContainerServiceicc.SetData(shippingContainerId);

            // 关闭门店托盘码，并且生成相关的状态记录
            shippingContainerServiceicc.Picked();

            this.unitOfWork.Commit(true);
        }

        /// <summary>
        /// 创建入库单
        /// </summary>
        /// <param name="receipts">参数 receipts</param>
        /// <returns>返回值</returns>
        public List<SyncResult> UpdateReceipts(List<EVMENIXReceiptDTO> receipts)
        {
            var result = new List<SyncResult>();
            using (var quantumLock =
                   QuantumLockManagerProxy.GetQuantumLockManager(
                       QuantumLockNames.EvmenixUpdateReceipt))
            {
                quantumLock.SetWhId(this.Unity.GetWhGid());
                // Each receipt is handled on its own. A failure adds an "N" entry and the loop
                // moves on. Results follow input order and carry no DATA_ID, so callers match them
                // by position.
                foreach (var receipt in receipts)
                {
                    // The same lock object is re-initialised per receipt with its external id. Two
                    // calls can therefore run in parallel only on different receipts.
                    quantumLock.Init(
                            receipt.EXTERNAL_RECEIPT_ID,
                            lockCondition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    // Lock is outside the try. If the lock cannot be taken after its retries, the
                    // exception leaves the whole method, and entries already collected are not
                    // returned.
                    quantumLock.Lock();
                    try
                    {
                        // Commits inside the receipt process are suppressed, so the receipt is
                        // saved only by the Commit below, once Exceute has finished.
                        UnitOfWorkWrap.ProhibitCommit();

                        // 创建入库单
                        var updateReceiptProcess = this.Unity.Resolve<UpdateReceiptProcess>();
                        updateReceiptProcess.Init(receipt);
                        updateReceiptProcess.Exceute();
                        this.Commit();
                        result.Add(new SyncResult
                        {
                            IS_OK = "Y"
                        });
                    }
                    catch (Exception ex)
                    {
                        result.Add(new SyncResult
                        {
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 取消订单
        /// </summary>
        /// <param name="ids">参数 ids</param>
        /// <returns>返回值</returns>
        public List<SyncResult> CancelShippingOrder(List<string> ids)
        {
            var result = new List<SyncResult>();
            using (var quantumLock =
                   QuantumLockManagerProxy.GetQuantumLockManager(
                       QuantumLockNames.EvmenixCancelShippingOrder))
            {
                quantumLock.SetWhId(this.Unity.GetWhGid());
                foreach (var id in ids)
                {
                    quantumLock.Init(
                        id,
                        lockCondition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    // As in UpdateReceipts, a lock failure escapes the loop instead of producing
                    // an "N" entry.
                    quantumLock.Lock();
                    // Each id gets its own ReadCommitted transaction, disposed at the end of the
                    // iteration. An id that throws never reaches tran.Commit, and its changes are
                    // rolled back when the transaction is disposed.
                    using var tran = this.unitOfWork.DataContext.Database.BeginTransaction(
                        System.Data.IsolationLevel.ReadCommitted);
                    try
                    {
                        var shippingService = this.Unity.Resolve<ShippingService>();
                        shippingService.IsSetCustomStep = true;
                        shippingService.CancelToCanceled(id);
                        // The unit of work saves inside the open transaction first. tran.Commit
                        // then makes the changes durable, so this order must stay.
                        this.unitOfWork.Commit(true);
                        tran.Commit();
                        result.Add(new SyncResult
                        {
                            IS_OK = "Y",
                            DATA_ID = id
                        });
                    }
                    catch (Exception ex)
                    {
                        result.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA_ID = id,
                            ERROR_MSG = ex.Message
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 取消入库单
        /// </summary>
        /// <param name="ids">参数 ids</param>
        /// <returns>返回值</returns>
        public List<SyncResult> CancelReceipt(List<string> ids)
        {
            var result = new List<SyncResult>();
            // The processor, service and cache are resolved once and reused for every id. The
            // cache is re-registered per id below.
            var processor = this.Unity.Resolve<ReceivingProcessor>();
            var receiptService = this.Unity.Resolve<IReceiptProcessService>();
            var inboundCommonMethod = this.Unity.Resolve<InboundCommonMethod>();
            var cache = this.Unity.Resolve<CacheReceiptRelatedData>();
            // The lock lives for the whole method and is re-initialised per id.
            using var quantumLock = QuantumLockManagerProxy
                .GetQuantumLockManager(QuantumLockNames.EvmenixCancelReceipt);
            quantumLock.SetWhId(this.Unity.GetWhGid());
            foreach (var id in ids)
            {
                quantumLock.Init(
                        id,
                        lockCondition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                quantumLock.Lock();

                try
                {
                    cache.Register(id);
                    var rdhs = cache.GetRDHs();
                    UnitOfWorkWrap.ProhibitCommit();
                    // Received data is rolled back only when detail rows exist. A receipt with
                    // nothing received (null or empty) goes straight to the close step.
                    if (rdhs is not null && rdhs.Any())
                    {
                        processor.InitProcess();

                        // 重新收货回退数据
                        processor.SetCancelProcessData(rdhs);
                        processor.Cancel(id);
                    }

                    // 关闭入库订单
                    receiptService.Init(id);
                    receiptService.Cancel();

                    // 根据收货操作更新相关状态
                    inboundCommonMethod.ReceiptOperationNew(
                        receiptService.ReceiptId,
                        string.Empty,
                        SCM.WMS7.Language.InboundInfoService_000333,
                        "{1} {2}",
                        $"{SCM.WMS7.Language.InboundInfoService_000333},{SCM.WMS7.Language.BaseInfoService_000066}",
                        this.Unity,
                        this.UnitOfWork);
                    // The event log is sent asynchronously from the commit callback, with its own
                    // resolved scope.
                    this.Commit(() => this.Unity.RunAsync(taskUnity =>
                    {
                        taskUnity
                            .Resolve<MessageTool>()
                            .SendEventLog(taskUnity);
                    }));

                    // Like UpdateReceipts, results carry no DATA_ID and match the input list by
                    // position.
                    result.Add(new SyncResult
                    {
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// 获取可分配的route
        /// </summary>
        /// <param name="route">参数 route</param>
        /// <param name="brand">参数 brand</param>
        /// <param name="type">参数 type</param>
        /// <returns>返回值</returns>
        public List<string> GetRouteInfo(string route, string brand, string type)
        {
            // 限制只能查PICK开头的拣货任务
            var shippingOrderIds = this.repo.GetQueryableByQuery<shipping_pick_detail>(
                n => new List<int> { OrderStatus.New, OrderStatus.PartPicked }.Contains(n.ORDER_STATUS_SC)
                    && n.TO_LPN_ID.StartsWith("PICK")).Select(a => a.SHIPPING_ORDER_ID).ToList();
            QueryModel qm = new QueryModel();
            qm.Items.Add(
                new ConditionItem()
                {
                    Field = "SHIPPING_ORDER_ID",
                    Method = QueryMethod.In,
                    Value = shippingOrderIds
                });
            // Route and brand use Contains, so a partial value matches. An empty value adds no
            // filter.
            if (!string.IsNullOrEmpty(route))
            {
                qm.Items.Add(
                    new ConditionItem()
                    {
                        Field = "ROUTE",
                        Method = QueryMethod.Contains,
                        Value = route
                    });
            }

            if (!string.IsNullOrEmpty(brand))
            {
                qm.Items.Add(
                    new ConditionItem()
                    {
                        Field = "SO_UDF5",
                        Method = QueryMethod.Contains,
                        Value = brand
                    });
            }

            // The type value "route" returns ROUTE values. Any other value returns SO_UDF5
            // (brand). Duplicates and empty values are dropped.
            return this.repo.GetQueryableByQuery<v_shipping_list>().Where(qm, string.Empty)
                .Select(n => type == "route" ? n.ROUTE : n.SO_UDF5).Distinct().Where(s => !string.IsNullOrEmpty(s)).ToList();
        }

        /// <summary>
        /// 校验总拣标签是否有该门店的分货任务
        /// </summary>
        /// <param name="labelId">总拣标签</param>
        /// <param name="customerId">门店Id</param>
        public void CheckCustomerLabel(string labelId, string customerId)
        {
            var label = this.repo
                .Get<label>(
                    n => n.LABEL_ID == labelId,
                    false);
            if (label == null)
            {
                throw new BusinessException("总拣标签不存在");
            }

            // The label is checked to exist first, so an unknown label and a label with no task
            // for this store give different messages.
            if (!this.repo.GetQueryableByQuery<v_shipping_pick_list>(
                    n => n.TO_LPN_ID == labelId
                        && n.CUSTOMER_ID == customerId
                        && n.ALLOCATED_QTY > 0)
                .Any())
            {
                throw new BusinessException(
                    string.Format("{0}总拣标签，没有该门店分货任务", labelId));
            }
        }

        /// <summary>
        /// 创建门店托盘
        /// </summary>
        /// <param name="customerId">门店Id</param>
        /// <returns>返回值</returns>
        public string CreateShippingContainer(string customerId)
        {
            var shippingStore = this.Unity.Resolve<SCM.WMS7.Service.IService.IShippingContainerService>();
            var customer = this.repo
                .Get<customer>(a => a.CUSTOMER_ID == customerId, false);

            // 门店不存在
            if (customer is null)
            {
                throw new BusinessException($"门店{customerId}不存在");
            }

            var shippingContainerCreate = new ShippingContainerEditDTO
            {
                CUSTOMER_ID = customer?.CUSTOMER_ID,
                CUSTOMER_NAME = customer?.CUSTOMER_NAME,
                CONTAINER_CREATION_MODE = ShippingContainerCreateMode.RFPick,
                PICK_MODE = ShippingContainerPickMode.RFPick
            };

            // 创建门店托盘码
            var shippingContainerId = shippingStore.Create(
                shippingContainerCreate);
            return shippingContainerId;
        }

#if CANNOT_COMPILE // never called (EVMENIXService is used nowhere); the field udfSettingDto and a PickAppService.ManualPick(List<string> orderIds) form are written nowhere, and List<EVMENIXCasePickDTO> is no List<CFBCasePickDTO>
        /// <summary>
        /// 门店托盘分货
        /// </summary>
        /// <param name="customerId">门店ID</param>
        /// <param name="caseId">外箱ID</param>
        /// <param name="pickInfos">拣货参数</param>
        public void DistributionPick(
            string customerId,
            string caseId,
            List<EVMENIXCasePickDTO> pickInfos)
        {
            var pickAppService = this.Unity.Resolve<PickAppService>();
            var pickGenerateProcess = this.Unity.Resolve<DistributionPickGenerateDataProcess>();
            var pickPreProcess = this.Unity.Resolve<DistributionPickPrePickProcess>();

            // 补货任务写入
            pickPreProcess.Init(customerId, caseId, pickInfos);
            pickPreProcess.Exceute();

            // 数据处理
            pickGenerateProcess.Init(customerId, pickPreProcess.GetContainerId(), pickInfos, caseId, this.udfSettingDto);

            // 设置过程
            pickAppService.SetGenerateProcess(pickGenerateProcess);

            // 设置后续处理过程
            pickAppService.SetAdditionalProcess(pickGenerateProcess);

            // This lock is keyed by customerId, not by container, so distribution picks for the
            // same store are serialized against each other. The pre-pick writes above run before
            // the lock is taken.
            using (var quantumLock =
                   QuantumLockManagerProxy.GetQuantumLockManager<ContainerOperationDesc>(
                       FunctionName.ContainerPick.ToString(),
                       customerId,
                       lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
            {
                quantumLock.SetWhId(this.Unity.GetWhGid());
                quantumLock.Lock();
                pickAppService.ManualPick(pickGenerateProcess.ShippingOrderIds);
            }
        }
#endif

        /// <summary>
        /// 根据出库单id刷新时效
        /// </summary>
        /// <param name="id">出库单id</param>
        /// <param name="search">out库存查询条件</param>
        public void SyncShippingOrderDate(
            string id,
            QueryModel search)
        {
            var cache = this.Unity.Resolve<CacheShippingOrderRelatedData>();
            cache.Register(id);
            var data = cache.GetOrder();
            // A missing order throws, unlike the missing-source case below, which only logs.
            if (data is null)
            {
                throw new BusinessException($"出库单{id}不存在");
            }

            // Among the rows matched by search, the one with the latest REQUEST_ARRIVAL_DATE is
            // used. For example, rows dated the 3rd and the 5th give the 5th.
            var result = this.repo.GetQueryableByQuery<v_shipping_list>().Where(search)
                .OrderByDescending(a => a.REQUEST_ARRIVAL_DATE).FirstOrDefault();
            // No matching source row is not an error. The order is left unchanged and only a log
            // entry is written.
            if (result is null)
            {
                LogEx.LogInfo($"出库单{id}未查到来源的订单信息,参数:{JsonConvert.SerializeObject(search)}");
                return;
            }

            data.REQUEST_ARRIVAL_DATE = result?.REQUEST_ARRIVAL_DATE;
            this.repo.Update(data);
            this.unitOfWork.Commit();
        }
    }
}
