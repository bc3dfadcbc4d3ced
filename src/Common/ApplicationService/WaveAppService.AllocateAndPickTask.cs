/*
 * Runs the wave operations on a warehouse's shipping orders: allocation, stockup and
 * pre-allocation, splitting, pick-task generation, task, grid-port and converge-location
 * assignment, cancellation, and removal of wave details. Most public operations follow one
 * pattern. They resolve helpers from the work context, take a named lock scoped to the warehouse,
 * call ProhibitCommit on the unit-of-work wrapper, run a processor, and then call this.Commit,
 * often with a callback that refreshes wave status and queues event-log sending. WaveAutoAllocate
 * and WaveApointAllocate use GetUsingNewWaveIds to choose between template-driven processors and
 * the older OutboundInfoService path. The older path, and pre-allocation of an older wave, set
 * isNeedCancelOrder, so the finally block removes the orders still in the wave. Optional
 * collaborators passed in through setter methods change stockup pre-processing, the cancellation
 * done after allocation, and order cancel-to-new handling.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using SCM.WMS7.DTO.Api;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Quantum.Framework;
using SCM.Bridge;
using SCM.WMS7.Service.Content;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.EFEx;
using Autofac;
using Quantum.Applications;
using SCM.Contract;
using SCM.Contract.Mobile;
using SCM.Contract.RoleManage;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx.Warehouse;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.GridPortAssign;
using SCM.WMS7.Service.Common.LocConvergeAssign;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.Common.TaskAssign;
using SCM.WMS7.Service.Common.WavePickTaskPrint;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Outbound.WavePickTask;
using SCM.WMS7.Service.Tools.RulesProcess;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Dapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.TaskPerformance.WavePickTask;
using Wave = SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 波次业务 ApplicationService
    /// </summary>
    public sealed class WaveAppService : AppServiceBase
    {
        /// <summary>
        /// Resolved once in the constructor and used for most queries and deletes in this class.
        /// GetUsingNewWaveIds and SendWaveFailMessage resolve their own CrudRepositoryBase instead.
        /// </summary>
        CrudRepositoryBase repo;

        /// <summary>
        /// Copied into IsAllowPartExecute of each non-null processor passed to InitProcess, so it
        /// affects Allocate, Stockup and PreAllocate runs that start after it is set.
        /// </summary>
        public bool IsSimulateExecute { get; set; }
        /// <summary>
        /// Keeps the context in the local unity field as well as passing it to the base class, and
        /// resolves the shared repository before any method runs.
        /// </summary>
        public WaveAppService(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// The same context given to the constructor. It is passed to ShippingOrderOperationNew and
        /// used for message resolution, lock scoping and the warehouse id in several methods.
        /// </summary>
        protected readonly IWmsWorkContext unity;

        /// <summary>
        /// Optional hook. Stockup runs it against the freshly created stockup processor before the
        /// processor is configured; when it is null, that step is skipped.
        /// </summary>
        private IRequestProcessor<IWaveStockupProcessor> waveStockupPreProcess;
        public void SetWaveStockupPreProcess(IRequestProcessor<IWaveStockupProcessor> waveStockupPreProcess)
        {
            this.waveStockupPreProcess = waveStockupPreProcess;
        }

        /// <summary>
        /// Optional hook used only in the finally blocks of WaveAutoAllocate and
        /// WaveApointAllocate. There it gets the template and the wave's remaining order ids, and
        /// then Cancel is called with the wave id.
        /// </summary>
        private ICreateWaveAdditionProcess additionalProcess;

        public void SetAdditionalProcess(ICreateWaveAdditionProcess additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        /// <summary>
        /// Only forwarded to ShippingOrderAppService in WaveDetailCancelToNewAndDelete. It is set
        /// through the SetAdditionalProcess overload that takes an ICommandProcessor.
        /// </summary>
        private ICommandProcessor orderAdditionalProcess;

        /// <summary>
        /// Shares its name with the ICreateWaveAdditionProcess setter; the argument's type decides
        /// which field is filled.
        /// </summary>
        public void SetAdditionalProcess(ICommandProcessor additionalProcess)
        {
            this.orderAdditionalProcess = additionalProcess;
        }

        /// <summary>
        /// 过滤未设置波次模板
        /// </summary>
        /// <param name="waveIds"></param>
        public List<string> GetUsingNewWaveIds(List<string> waveIds, bool isIncludeAllocatedLevel = false)
        {
            // Waves with a null or empty WAVE_TEMPLATE_ID are dropped here, so they can never
            // appear in the result.
            var waves = this.Unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<wave>(b => waveIds.Contains(b.WAVE_ID) && !string.IsNullOrEmpty(b.WAVE_TEMPLATE_ID));
            IQueryable<wave_template> waveTemplates;

            // Groups the requested wave ids by template. For example, W1 and W2 on template T1 and
            // W3 on T2 give {T1: [W1, W2], T2: [W3]}.
            var dic = waves.Select(b => new { WAVE_ID = b.WAVE_ID, WAVE_TEMPLATE_ID = b.WAVE_TEMPLATE_ID }).ToList().GroupBy(b => b.WAVE_TEMPLATE_ID).ToDictionary(b => b.Key, b => b.ToList().Select(m => m.WAVE_ID).ToList());
            var waveTemplatedIds = dic.Keys.ToList();
            // Keeps only templates whose ROW_VERSION is V1. Waves whose template has another
            // version, or whose template row is missing, drop out of the result.
            waveTemplates = this.Unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<wave_template>(b => waveTemplatedIds.Contains(b.WAVE_TEMPLATE_ID) && b.ROW_VERSION == RowVersion.V1);


            // When the caller passes true and the TaskDetailToMergeShippingOrder setting is off,
            // templates whose ALLOCATED_LEVEL is order-detail level are excluded too. All the
            // in-class callers pass true.
            if (isIncludeAllocatedLevel && !CacheSysSetting.IsSettingSwitchOn(this.Unity, SysSettingKey.TaskDetailToMergeShippingOrder, null, false))
            {
                var orderDetailLevel = AllocatedLevel.OrderDetail.OrdinalCode();
                waveTemplates = waveTemplates.Where(b => b.ALLOCATED_LEVEL != orderDetailLevel);
            }

            // The template query runs here, after every filter has been added.
            waveTemplatedIds = waveTemplates.Select(b => b.WAVE_TEMPLATE_ID).ToList();

            // Expands the surviving template ids back into wave ids. Every key comes from dic, so
            // the lookup cannot miss. In the example, if T2 is filtered out, the result is [W1,
            // W2]. Its order follows the template query, not the input list.
            return waveTemplatedIds.SelectMany(b => dic[b]).ToList();
        }

        /// <summary>
        /// 波次分配
        /// </summary>
        /// <param name="waveId"></param>
        public void Allocate(string waveId)
        {
            // Resolved before InitProcess so that the whole-order filter, the pre-processor and
            // the partial-execute flag are attached before execution.
            var allocateProcess = this.Unity.Resolve<WaveAllocateProcessor>();

            //Allocate
            InitProcess(allocateProcess);


            var waveRelatedData = this.Unity.Resolve<Wave.IWaveRelatedData>();
            var shippingOrders = this.Unity.Resolve<CacheShippingOrderRelatedData>();
            var template = this.Unity.Resolve<CacheWaveTemplateData>();
            var commonMethod = this.Unity.Resolve<OutboundCommonMethod>();
            // Called before the lock is taken and before any processor runs. The only commit in
            // the success path is the explicit this.Commit inside the lock.
            UnitOfWorkWrap.ProhibitCommit();
            try
            {
                // Uses the lock name "WaveAllocate" with no key and RetryOneTimes. Stockup and
                // WaveOrderAllocate use the same name, and each scopes it to the current warehouse
                // gid before calling Lock.
                using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager("WaveAllocate", null, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    lockKey.SetExpireTime();
                    lockKey.SetWhId(CommonMethod.GetWhGid(this.Unity));
                    lockKey.Lock();


                    // Registers the wave in the related-data cache so that the resolved processors
                    // and prepare-data steps work on this wave.
                    waveRelatedData.Register(waveId);

                    var allocatePreProcess = this.Unity.Resolve<WaveAllocatePrepareDataProcess>();

                    // The processor needs both the shared DataCollectFactory and the allocate
                    // prepare-data processor before Exceute; the restart in the catch block acts
                    // on that same factory's data.
                    allocateProcess.SetDataCollectFactory(DataCollectFactory);
                    allocateProcess.SetDataProcessor(allocatePreProcess);
                    allocateProcess.Exceute(waveId);

                    // Records the operation against the wave's shipping orders with fixed message
                    // codes. UnitOfWorkWrap is passed along with the call.
                    commonMethod.ShippingOrderOperationNew(waveId, string.Empty, "WaveController_000026", string.Empty, "OutboundInfoService_000384",
                        unity, null, null, null, Constant.MessageType.订单任务WAVE, UnitOfWorkWrap);

                    // The status refresh and the asynchronous event-log sending run in the commit
                    // callback. UpdateWaveStatus swallows its own errors, and it does nothing when
                    // IsProhibitUpdateWave is set.
                    this.Commit(() =>
                    {
                        UpdateWaveStatus(waveId);

                        new TaskContextWithWh(this.Unity).RunAsync(taskUnity => taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity));
                    });
                }
            }
            catch (Exception ex)
            {
                // A BusinessException with code WAVE000001 restarts the WaveAllocate data
                // collection and calls Allocate again. By then the using block has disposed the
                // lock, so the retry takes it afresh. The retry repeats for as long as that code
                // keeps being raised.
                if (ex is BusinessException && ((BusinessException)ex).MesssageCode == "WAVE000001")
                {
                    DataCollectFactory.Data.Restart(FunctionName.WaveAllocate);
                    Allocate(waveId);
                    return;
                }
                // Any other exception is logged with the wave id and rethrown unchanged.
                LogExExt.LogFullException($"{waveId}执行波次分配失败:", ex);
                throw;
            }

        }

        /// <summary>
        /// 波次备货
        /// </summary>
        /// <param name="waveId"></param>
        public void WaveStockup(string waveId)
        {
            // A non-empty result means the wave's template is a V1 template that passes the
            // allocated-level filter, so the template-driven Stockup is used.
            var isNewVerion = GetUsingNewWaveIds(new List<string>() { waveId }, true);

            if (isNewVerion.Any())
            {
                Stockup(waveId);
                return;
            }
            // Set before the older path runs so that the caller's finally block removes the orders
            // left in the wave. OldWaveStockup clears it again if the lock cannot be taken.
            isNeedCancelOrder = true;
            OldWaveStockup(waveId);

        }

        public void Stockup(string waveId)
        {
            // The factory picks the stockup processor for this wave; its result is then cast to
            // the abstract distributor type for extra configuration.
            var stockupProcessFactory = this.Unity.Resolve<WaveStockupProcessorFactory>();
            var waveRelatedData = this.Unity.Resolve<Wave.IWaveRelatedData>();
            var shippingOrders = this.Unity.Resolve<CacheShippingOrderRelatedData>();
            var template = this.Unity.Resolve<CacheWaveTemplateData>();
            var commonMethod = this.Unity.Resolve<OutboundCommonMethod>();

            // Same sequence as Allocate: ProhibitCommit first, then the shared "WaveAllocate"
            // lock, and one explicit commit at the end.
            UnitOfWorkWrap.ProhibitCommit();
            try
            {
                using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager("WaveAllocate", null, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    lockKey.SetExpireTime();
                    lockKey.SetWhId(CommonMethod.GetWhGid(this.Unity));
                    lockKey.Lock();


                    waveRelatedData.Register(waveId);

                    // The processor is created per wave after the wave is registered, so the
                    // factory can read the registered wave data.
                    var processor = stockupProcessFactory.CreateProcessor(waveId);
                    // The optional pre-process runs before the processor is cast or configured, so
                    // it sees the processor in its factory-created state.
                    waveStockupPreProcess?.Exceute(processor);
                    // The cast gives null when the processor is not a
                    // WaveDistributeAbstratorProcessor. In that case InitProcess only resets the
                    // whole-order processor, and SetDataProcessor is skipped.
                    var abstratorProceccor = processor as WaveDistributeAbstratorProcessor;

                    InitProcess(abstratorProceccor);

                    var stockupDataProcess = this.Unity.Resolve<WaveStockupPrepareDataProcess>();

                    abstratorProceccor?.SetDataProcessor(stockupDataProcess);

                    // Every processor receives the DataCollectFactory, even when the cast above
                    // failed.
                    processor.SetDataCollectFactory(DataCollectFactory);
                    processor.Exceute(waveId);

                    commonMethod.ShippingOrderOperationNew(waveId, string.Empty, "WaveController_000026", string.Empty, "OutboundInfoService_000385",
                            unity, null, null, null, Constant.MessageType.订单任务WAVE, UnitOfWorkWrap);
                    //成功提交，反则回滚
                    this.Commit(() =>
                    {
                        UpdateWaveStatus(waveId);

                        new TaskContextWithWh(this.Unity).RunAsync(taskUnity => taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity));
                    });

                }
            }
            catch (Exception ex)
            {
                // WAVE000001 restarts data collection under FunctionName.WaveAllocate, the same
                // key Allocate uses, and then reruns Stockup with the lock released.
                if (ex is BusinessException && ((BusinessException)ex).MesssageCode == "WAVE000001")
                {
                    DataCollectFactory.Data.Restart(FunctionName.WaveAllocate);
                    Stockup(waveId);
                    return;
                }
                LogExExt.LogFullException($"{waveId}执行波次备货失败:", ex);
                throw;
            }
        }

        void OldWaveStockup(string waveId)
        {
            try
            {
                // The older path locks under the separate name "WaveStockup", not "WaveAllocate".
                using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager("WaveStockup", null, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    lockKey.SetExpireTime();
                    lockKey.SetWhId(CommonMethod.GetWhGid(this.Unity));
                    try
                    {
                        lockKey.Lock();
                    }
                    catch (BusinessException)
                    {
                        // If the lock cannot be taken, the flag is cleared before rethrowing, so
                        // the caller's finally block does not remove orders from a wave that
                        // another run may be handling.
                        isNeedCancelOrder = false;
                        throw;
                    }

                    // Collects the shipping order ids of every detail row of the wave; they are
                    // passed on as one comma-joined string.
                    var shippingOrderIds = repo.GetQueryableByQuery<wave_detail>(x => x.WAVE_ID == waveId).Select(x => x.SHIPPING_ORDER_ID).ToList();
                    var service = this.Unity.Resolve<OutboundInfoService>();

                    // Reads the template from the cache without registering it here, so it relies
                    // on the caller's Register call. A null template leaves both rule ids null.
                    var template = this.Unity.Resolve<CacheWaveTemplateData>().GetWaveTemplate();
                    service.AssignAllocateRuleId = template?.ALLOCATED_RULE_ID;
                    service.SetRotationRuleId(template?.ROTATION_RULE);

                    var result = service.AutoStockup(string.Join(",", shippingOrderIds));
                    // Failures are gathered into one BusinessException. For example, two failed
                    // orders with messages "A" and "B" give the message "A,B". Orders that
                    // succeeded are not rolled back in this method.
                    if (result.Any(x => x.IS_OK == Constant.StringBool.N))
                    {
                        var messages = result.Where(x => x.IS_OK == Constant.StringBool.N).Select(x => x.ERROR_MSG).ToList();
                        throw new BusinessException(string.Join(",", messages));
                    }
                }
            }
            catch (Exception ex)
            {
                LogExExt.LogFullException($"{waveId}执行波次备货失败:", ex);
                throw;
            }
        }


        void WavePreAllocate(string waveId)
        {
            // Uses the same V1 and allocated-level check as stockup and allocation.
            var isNewVerion = GetUsingNewWaveIds(new List<string>() { waveId }, true);

            if (isNewVerion.Any())
            {
                PreAllocate(waveId);
                return;
            }
            // Older-template waves cannot be pre-allocated. The flag is set before throwing, so
            // the caller's finally block still removes the wave's orders.
            isNeedCancelOrder = true;

            throw new BusinessException(C.R("不支持波次预分配"));
        }

        void SendWaveFailMessage(string eventCode, string waveId, string errorMsg)
        {
            var message = unity.Resolve<MessageTool>();
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            // Loads the wave row and maps it to the error DTO; the error text and the current
            // transaction id are added so the event can be traced back to this run.
            var eventBody = crudRepository.GetByID<wave>(waveId).Map<WaveEditErrorDTO>();
            eventBody.ERROR_MSG = errorMsg;
            eventBody.LOG_ID = LogEx.GetTransactionId();

            // The event log is saved with the wave id as its key before the commit. Sending
            // happens afterwards, on a separate task context.
            message.SaveUdfPostEventLog(eventCode, eventBody, waveId);

            // Committing here also commits whatever else is pending in the current unit of work
            // when the failure message is saved.
            this.Commit(() =>
            {
                new TaskContextWithWh(this.Unity).RunAsync(taskUnity => taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity));
            });
        }
        /// <summary>
        /// 波次预分配
        /// </summary>
        /// <param name="waveId"></param>
        public void PreAllocate(string waveId)
        {
            var preAllocateProcessFactory = this.Unity.Resolve<WavePreAllocateProcessorFactory>();
            var waveRelatedData = this.Unity.Resolve<Wave.IWaveRelatedData>();
            var cache = this.Unity.Resolve<CacheShippingOrderRelatedData>();
            var template = this.Unity.Resolve<CacheWaveTemplateData>();
            var commonMethod = this.Unity.Resolve<OutboundCommonMethod>();

            UnitOfWorkWrap.ProhibitCommit();
            try
            {
                // Pre-allocation locks under its own name, "WavePreAllocate", scoped to the
                // warehouse.
                using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager("WavePreAllocate", null, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    lockKey.SetExpireTime();
                    lockKey.SetWhId(CommonMethod.GetWhGid(this.Unity));
                    lockKey.Lock();
                    waveRelatedData.Register(waveId);

                    var processor = preAllocateProcessFactory.CreateProcessor(waveId);
                    // A null processor means the pre-allocate rule does not support waves; this is
                    // reported as a BusinessException before anything is written.
                    if (processor == null)
                        throw new BusinessException(C.R("预分配规则不支持波次预分配"));
                    var abstratorProceccor = processor as WaveDistributeAbstratorProcessor;

                    InitProcess(abstratorProceccor);

                    // Pre-allocation reuses the allocate prepare-data processor; there is no
                    // separate pre-allocate data step.
                    var preAllocateDataProcess = this.Unity.Resolve<WaveAllocatePrepareDataProcess>();

                    abstratorProceccor?.SetDataProcessor(preAllocateDataProcess);

                    processor.Exceute(waveId);

                    commonMethod.ShippingOrderOperationNew(waveId, string.Empty, "WaveController_000026", string.Empty, "OutboundInfoService_000484",
                        unity, null, null, null, Constant.MessageType.订单任务WAVE, UnitOfWorkWrap);

                    //成功提交，反则回滚
                    this.Commit(() =>
                    {
                        UpdateWaveStatus(waveId);
                        new TaskContextWithWh(this.Unity).RunAsync(taskUnity => taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity));
                    });

                }
            }
            catch (Exception ex)
            {
                // On WAVE000001, the code falls back to a full Allocate, not another PreAllocate,
                // and it does not restart the data collection first.
                if (ex is BusinessException && ((BusinessException)ex).MesssageCode == "WAVE000001")
                {
                    Allocate(waveId);
                    return;
                }
                LogExExt.LogFullException($"{waveId}执行波次分配失败:", ex);
                throw;
            }
        }

        /// <summary>
        /// Shared by Allocate, Stockup and PreAllocate; all of them go through the lazily created
        /// WaveAllocateWholeOrderProcessor.
        /// </summary>
        private void InitProcess(WaveDistributeAbstratorProcessor service)
        {
            // With no distributor processor there is nothing to attach, so only Reset is called on
            // the shared whole-order processor.
            if (service == null)
            {
                WaveAllocateWholeOrderProcessor.Reset();
                return;
            }

            // The same whole-order instance serves as both the order-detail filter and the order
            // pre-processor for this run.
            service.SetOrderDetailFilter(WaveAllocateWholeOrderProcessor);
            service.SetOrderPreProces(WaveAllocateWholeOrderProcessor);
            service.IsAllowPartExecute = IsSimulateExecute;
        }

        /// <summary>
        /// 外部防止波次单跟随单据一起更新
        /// </summary>
        public bool IsProhibitUpdateWave { get; set; }

        /// <summary>
        /// Called after commits, and in finally blocks, to recalculate a wave's status through
        /// OutboundCommonMethod.
        /// </summary>
        private void UpdateWaveStatus(string waveId)
        {
            // Lets an outer caller stop these operations from updating the wave together with its
            // orders.
            if (IsProhibitUpdateWave)
            {
                return;
            }
            // Every exception is logged and swallowed, so a failed status refresh never changes
            // the outcome of the operation that called it.
            try
            {

                OutboundCommonMethod commonMethod = Unity.Resolve<OutboundCommonMethod>();
                // Passes an empty first argument, the wave id, the current warehouse, null, and
                // true.
                commonMethod.UpdateWaveStatus("", waveId, CommonMethod.GetWh(this.Unity), null, true);
            }
            catch (Exception ex)
            {
                LogExExt.LogFullException($"执行波次分配更新波次单失败:", ex);
            }

        }
        public void SplitWaveBySmallTemplate(string waveId)
        {
            try
            {
                var splitter = this.Unity.Resolve<WaveSplitBySmallTemplateProcessor>();
                // The lock is keyed by the wave id with NoWait, so splits of different waves use
                // different keys.
                using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager("SplitWave", waveId, null, QuantumLockManagerProxy.LockCondition.NoWait))
                {
                    splitter.Exceute(waveId);
                    // Commits the split before the new waves' statuses are refreshed, so the
                    // refresh sees the new waves.
                    this.Commit();
                    // A null NewWaveIds means the split produced no waves to refresh.
                    if (splitter.NewWaveIds == null) return;
                    foreach (var newWaveId in splitter.NewWaveIds)
                    {
                        UpdateWaveStatus(newWaveId);
                    }

                }
            }
            catch (Exception ex)
            {
                LogExExt.LogFullException($"{waveId}按小波次单拆分波次单失败:", ex);
                throw;
            }
        }

        /// <summary>
        /// 聚合生成波次的拣货任务
        /// </summary>
        /// <param name="waveId">波次Id</param>
        /// <param name="detailDataSetProcess"></param>
        /// <param name="detailFilter">明细过滤条件</param>
        public List<generate_task_rule_detail> CreateWavePickTask(string waveId, Func<WavePickTaskReturn, bool> detailFilter = null,
            IDataProcessor<WavePickTaskReturn> detailDataSetProcess = null
            )
        {
            try
            {
                var processor = this.Unity.Resolve<WaveGeneratePickTaskProcessor>();
                // The lock is keyed by the wave id with NoWait and scoped to the warehouse before
                // Lock is called.
                using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager("生成波次拣货任务", waveId, null, QuantumLockManagerProxy.LockCondition.NoWait))
                {
                    lockKey.SetWhId(CommonMethod.GetWhGid(this.Unity));
                    lockKey.Lock();

                    UnitOfWorkWrap.ProhibitCommit();

                    //设置原始数据适配，满足任务
                    processor.SetDataCollectFactory(DataCollectFactory);
                    // Init with the wave id comes before the filter and the data-set process are
                    // attached; both may be null, which is the default from the callers that pass
                    // nothing.
                    processor.Init(waveId);
                    processor.SetDetailFilter(detailFilter);
                    processor.SetDetailDataSetProcess(detailDataSetProcess);
                    processor.Exceute();
                    this.Commit();
                }
                // Returns the rule details the processor used. AssignWave relies on them to find
                // the task-assign, grid-port and converge rules.
                return processor.DataUsingDetails;
            }
            catch (Exception ex)
            {
                LogExExt.LogFullException($"{waveId}生成波次拣货任务失败:", ex);
                throw;
            }
        }

        public void ManualCreateWavePickTask(List<string> pickIds)
        {
            // A null or empty list returns without querying.
            if (pickIds == null || !pickIds.Any())
                return;

            // Only pick rows linked to a wave are considered; ids without a wave are ignored.
            var vSps = repo.GetQueryableByQuery<v_shipping_pick_list>(x => pickIds.Contains(x.PICK_ID) && !string.IsNullOrEmpty(x.WAVE_ID));

            var waveIdPickIds = vSps.Select(x => new { x.WAVE_ID, x.PICK_ID }).ToList();

            if (waveIdPickIds.Any())
            {
                // Makes one generation call per wave, each with its own lock and commit. For
                // example, P1 and P2 in W1 and P3 in W2 give two calls, filtered to [P1, P2] and
                // [P3].
                foreach (var group in waveIdPickIds.GroupBy(x => x.WAVE_ID).ToList())
                {
                    List<string> wavePickIds = group.Select(x => x.PICK_ID).ToList();
                    CreateWavePickTask(group.Key, x => wavePickIds.Contains(x.PICK_ID));
                }
            }
        }
        public void ManualCreateWavePickTask(List<shipping_stockup_detail> details)
        {
            if (details == null || !details.Any())
                return;
            // Details without a wave id are skipped.
            var ssds = details.Where(x => !string.IsNullOrEmpty(x.WAVE_ID)).ToList();
            if (ssds.Any())
            {
                foreach (var waveIdGroup in ssds.GroupBy(x => x.WAVE_ID).ToList())
                {
                    // Builds keys from order id and line id; LINE_ID goes through ToIntNum and
                    // back to a string before it is combined.
                    List<string> keys = waveIdGroup.Select(x => CommonMethod.GenerateUniqueKey(x.SHIPPING_ORDER_ID,
                                       x.LINE_ID.ToIntNum().ToString())).ToList();

                    // The filter keys each generated detail by its shipping order and stockup
                    // line, so only the lines passed in are turned into tasks.
                    CreateWavePickTask(waveIdGroup.Key,
                      u => keys.Contains(CommonMethod.GenerateUniqueKey(u.SHIPPING_ORDER_ID, u.STOCKUP_LINE_ID)));
                }
            }
        }
        /// <summary>
        /// 使用补货任务生成波次拣货任务（拣货任务明细/当日任务详情）
        /// </summary>
        /// <param name="replenishmentId"></param>
        /// <returns></returns>
        public string CreateWavePickTaskByReplenishment(string replenishmentId, string isSupportNoData)
        {
            string msg = string.Empty;

            // Depending on isSupportNoData, a missing replenishment or missing waves either throws
            // or gives an empty list, and an empty list skips generation.
            List<string> waveIds = GenerateWaves(replenishmentId, isSupportNoData);
            if (waveIds.Any())
            {
                foreach (var waveId in waveIds)
                {
                    // Each wave is generated and committed before its assignments run, so a
                    // failure in a later wave leaves the earlier waves' tasks in place.
                    var details = CreateWavePickTask(waveId);
                    AssignWave(details, waveId, ref msg);
                }

            }
            return msg;
        }

        public void AssignWave(List<generate_task_rule_detail> ruleDetails, string waveId, ref string msg)
        {
            // Each of the three assignment steps has its own try, so a failure in one step does
            // not stop the later ones.
            try
            {
                // 先指派负责人 在指派格口
                AssignWavePickTask(waveId, ruleDetails);
            }
            catch (Exception ex)
            {
                // The task-assignment failure replaces msg, which drops any text from earlier
                // waves in the same loop; the later steps append.
                msg = "指派任务失败:" + ex.Message;
                LogEx.LogInfo("指派任务失败:" + ex.JsonSerializer());
            }

            // 指派格口
            try
            {
                var assignGridPortResult = AssignWaveGridPort(waveId, ruleDetails);

                // Lists each unmatched wave, customer, order and area combination returned by the
                // grid-port processor.
                if (assignGridPortResult.Count > 0)
                {
                    var builder = new StringBuilder();

                    builder.AppendLine("波次单[" + waveId + "]部分指派格口,未指派信息:");

                    foreach (var condition in assignGridPortResult)
                    {
                        builder.AppendLine("波次[" + condition.WaveId + "]/客户[" + condition.CustomerId + "]/订单[" + condition.ShippingOrderId + "]/区域[" + condition.AreaId + "]未匹配到符合条件的格口");
                    }
                    msg += builder.ToString();
                }
            }
            catch (Exception ex)
            {
                msg += " 指派格口失败:" + ex.Message;
            }

            //指派集货位
            try
            {
                // The converge rule is looked up from the first rule detail. With no details the
                // id is null, and AssignWaveLocConverge returns at once.
                var generateTaskRuleId = ruleDetails.Count > 0 ? ruleDetails[0].GENERATE_TASK_RULE_ID : null;
                AssignWaveLocConverge(waveId, generateTaskRuleId);
            }
            catch (Exception ex)
            {
                msg += " 指派集货位失败:" + ex.Message;
            }

        }
        #region 使用补货任务生成波次拣货任务

        List<string> GenerateWaves(string replenishmentId, string isSupportNoData)
        {
            List<string> waveIds = new List<string>();

            // Any failure while reading the replenishment, checking its status, or finding waves
            // is handled in the single catch below.
            try
            {
                var rep = GetReplenishment(replenishmentId);
                CheckReplenishment(rep);
                waveIds = GetWaves(rep.SKU_ID, rep.OWNER_ID);
                CheckWaves(waveIds);
            }
            catch (Exception ex)
            {
                // Unless isSupportNoData is Y, the error is rethrown as a BusinessException
                // carrying only the message. With Y it is logged and the list collected so far is
                // returned, possibly empty.
                if (isSupportNoData != Constant.StringBool.Y)
                {
                    throw new BusinessException(ex.Message);
                }
                else
                {
                    LogEx.LogInfo("waveIds:" + waveIds.JsonSerializer());
                }

            }


            return waveIds;
        }

        private void CheckReplenishment(replenishment rep)
        {
            // Only the excess-stockup statuses C and Y are accepted.
            string[] stockupStatusSc = new string[] { Constant.ExcessStockupStatus.C, Constant.ExcessStockupStatus.Y };
            if (rep == null)
                throw new BusinessException(C.R("未找到补货任务"));
            // The message names the field and the replenishment id.
            if (!stockupStatusSc.Contains(rep.EXCESS_STOCKUP_STATUS_SC))
                throw new BusinessException(string.Format(C.R("补货任务{0}[{1}]不等于C或Y"), C.R(nameof(rep.EXCESS_STOCKUP_STATUS_SC)), rep.REPLENISHMENT_ID));
        }

        private void CheckWaves(List<string> waveIds)
        {
            if (waveIds.IsEmpty())
                throw new BusinessException(C.R("未找到波次单"));
        }

        private replenishment GetReplenishment(string replenishmentId)
        {
            return repo.GetByID<replenishment>(replenishmentId);
        }

        private List<string> GetWaves(string skuId, string ownerId)
        {
            // Finds distinct waves holding new stockup details for the same SKU and owner that
            // have no generated task yet.
            var item = repo.GetQueryableByQuery<shipping_stockup_detail>(x => x.SKU_ID == skuId && x.OWNER_ID == ownerId
            && x.STOCKUP_STATUS_SC == OrderStockupStatus.New && x.IS_GENERATED_TASK != Constant.StringBool.Y && !string.IsNullOrEmpty(x.WAVE_ID))
                .Select(a => a.WAVE_ID).Distinct().ToList();
            return item;
        }

        #endregion
        public void SetWavePickTaskGenerateProcessData(IWavePickTaskGenerateProcessData wavePickTaskProcessData)
        {
            this.wavePickTaskProcessData = wavePickTaskProcessData;
        }

        /// <summary>
        /// Builds the detail-to-quantity map for each task in CancelWavePickTask. When it is null,
        /// null is passed on as the process data.
        /// </summary>
        IWavePickTaskGenerateProcessData wavePickTaskProcessData;

        /// <summary>
        /// 取消波次拣货任务
        /// </summary>
        /// <param name="taskIds">任务Id</param>
        public void CancelWavePickTask(List<string> taskIds)
        {
            // One lock manager is created, then re-initialised and locked once per task id, so
            // every task is locked before any cancellation starts.
            var lockName = QuantumLockManagerProxy.GetQuantumLockManager<WaveStep>(nameof(CancelWavePickTask), null, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            try
            {
                var service = this.Unity.Resolve<WavePickTaskService>();
                var relatedData = this.Unity.Resolve<ShippingOrderRelatedData>();
                // ProhibitCommit is called before the locks are taken; the only commit happens
                // after all the tasks are cancelled.
                UnitOfWorkWrap.ProhibitCommit();
                foreach (var taskId in taskIds)
                {
                    lockName.Init(taskId, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null);
                    lockName.SetWhId(CommonMethod.GetWhGid(this.Unity));
                    lockName.Lock();
                }
                var waveIds = new HashSet<string>();
                foreach (var taskId in taskIds)
                {
                    var pickTaskProcessData = wavePickTaskProcessData?.GenerateProcessData(taskId);

                    service.SetProcessData(pickTaskProcessData);

                    // The task is cancelled first; the orders are then cancelled according to the
                    // task's BILL_TYPE, using the same process data.
                    service.Cancel();

                    OrderCancel(service.Task.BILL_TYPE, pickTaskProcessData);

                    // The HashSet ensures that tasks from the same wave trigger only one status
                    // refresh.
                    waveIds.Add(service.Task.WAVE_ID);
                }
                // Wave statuses are refreshed inside the commit callback, after all the task
                // cancellations are written together.
                this.Commit(() =>
                {
                    UpdateWaveStatus(waveIds.ToList());

                });
            }
            finally
            {
                // The locks are disposed in finally, whether the cancellation succeeded or threw.
                lockName.Dispose();
            }
        }

        /// <summary>
        /// 取消明细任务
        /// </summary>
        /// <param name="orderInfos"></param>
        /// <returns></returns>
        public List<SyncResult> CancelWavePickTaskDetail(List<OrderIdInfo> orderInfos)
        {
            var lockTaskId = QuantumLockManagerProxy.GetQuantumLockManager<WaveStep>("DetailCancelWavePickTask", null, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            try
            {
                List<SyncResult> result = new List<SyncResult>();
                var service = this.Unity.Resolve<WavePickTaskService>();

                lockTaskId.SetWhId(CommonMethod.GetWhGid(this.Unity));
                // Each detail GUID across all the orders is locked with NoWait before any work
                // starts.
                foreach (var taskId in orderInfos.SelectMany(s => s.GuIds))
                {
                    lockTaskId.Init(taskId, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null);
                    lockTaskId.Lock();
                }

                //验证拣货任务是否启用多拣货任务
                var funcSettingRelatedData = this.Unity.Resolve<Cache.IWaveTaskRelatedData>();
                // Checked once for all the GUIDs before the per-order loop; if it throws, no order
                // is processed.
                service.FclLogoIsSurplusExist(orderInfos.SelectMany(s => s.GuIds).ToList());

                var waveIds = new HashSet<string>();
                foreach (var idInfo in orderInfos)
                {

                    // Each order is cancelled and committed on its own. A failure is recorded as
                    // an N result with the message, and the loop goes on to the next order.
                    try
                    {
                        UnitOfWorkWrap.ProhibitCommit();
                        //获取明细
                        Expression<Func<wave_pick_task_detail, bool>> filter = x => idInfo.GuIds.Contains(x.GUID);
                        // The detail query is limited to this order's GUIDs, so only the requested
                        // lines are cancelled.
                        funcSettingRelatedData.Register(idInfo.OrderId, filter);
                        // Maps each detail to its picked quantity; PICKED_QTY must have a value,
                        // or Value throws and the order is recorded as failed.
                        var details = funcSettingRelatedData.GetDetails().ToDictionary(t => t, v => v.PICKED_QTY.Value);
                        service.Init(idInfo.OrderId);
                        service.SetProcessData(details);
                        service.Cancel();
                        OrderCancel(service.Task.BILL_TYPE, details);

                        waveIds.Add(service.Task.WAVE_ID);
                        this.Commit();
                        result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = idInfo.OrderId });
                    }
                    catch (Exception ex)
                    {
                        LogExExt.LogFullException($"波次拣货任务明细取消失败:", ex);
                        result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message, DATA_ID = idInfo.OrderId });

                    }
                }

                // Runs outside any commit callback, after the loop, for every wave whose order
                // cancellation got as far as adding its wave id.
                UpdateWaveStatus(waveIds.ToList());

                return result;
            }
            finally
            {
                lockTaskId.Dispose();
            }
        }

        void UpdateWaveStatus(List<string> waveIds)
        {
            foreach (var waveId in waveIds)
            {
                UpdateWaveStatus(waveId);
            }
        }

        void OrderCancel(string orderType, Dictionary<wave_pick_task_detail, decimal> pickTaskProcessData)
        {
            // The factory chooses a cancel handler from the order type; only the detail rows are
            // passed, not the quantities.
            CancelWavePickTaskFactory.CreateInstance(this.Unity, orderType, pickTaskProcessData.Keys.ToList()).Cancel();


        }

        private List<OrderIdInfo> GenerateOrderIdInfos(Dictionary<wave_pick_task_detail, decimal> pickTaskProcessData, string operationMode)
        {
            // For assembly-order mode, line ids come from ORDER_LINE_ID; otherwise they come from
            // STOCKUP_LINE_ID.
            var isAssemblyOperation = operationMode == OrderOperationMode.AssemblyOrder.ToString();
            return pickTaskProcessData.Select(s => new
            {
                SHIPPING_ORDER_ID = s.Key.SHIPPING_ORDER_ID,
                STOCKUP_LINE_ID = s.Key.STOCKUP_LINE_ID,
                PICK_ID = s.Key.PICK_ID,
                ORDER_LINE_ID = s.Key.ORDER_LINE_ID
            }).GroupBy(g => g.SHIPPING_ORDER_ID).Select(s => new OrderIdInfo
            {
                OrderId = s.Key,
                LineIds = isAssemblyOperation
                    ? s.Select(b => b.ORDER_LINE_ID ?? 0).ToList()
                    : s.Select(c => c.STOCKUP_LINE_ID ?? 0).ToList(),
                GuIds = s.Select(a => a.PICK_ID).ToList()
            }).ToList();
        }

        private string GetCancelOperationMode(string taskOperationMode, Dictionary<wave_pick_task_detail, decimal> pickTaskProcessData)
        {
            if (taskOperationMode == OrderOperationMode.ShippingOrder.ToString())
            {
                // For shipping-order mode, "Stockup" is appended when the first detail has no
                // PICK_ID, and "Allocate" otherwise. First throws on an empty map.
                return taskOperationMode + (string.IsNullOrEmpty(pickTaskProcessData.First().Key.PICK_ID)
                           ? "Stockup"
                           : "Allocate");
            }

            return taskOperationMode;
        }

        private void CheckTaskIdsExist(List<string> taskIds)
        {
            // An empty id list is reported as data missing or already deleted.
            if (taskIds.IsEmpty())
                throw new BusinessException(C.R("数据不存在或已删除"));
        }

        private List<string> GetProcessIds(List<string> taskIds, string orderId)
        {
            // Builds the filter dynamically; the task-id and order-id conditions are each added
            // only when a value is supplied.
            DefaultLambdaExpression<wave_pick_task_detail> exp = new DefaultLambdaExpression<wave_pick_task_detail>();
            if (!taskIds.IsEmpty())
            {
                exp.Contains(nameof(wave_pick_task_detail.TASK_ID), taskIds);
            }
            if (!string.IsNullOrEmpty(orderId))
            {
                exp.Append(nameof(wave_pick_task_detail.SHIPPING_ORDER_ID), orderId);
            }
            // Returns the distinct TASK_ID values of the matching details, even though the
            // variable is named waveIds.
            var waveIds = repo.GetQueryableByQuery(exp.GetExpression()).Select(s => s.TASK_ID).Distinct().ToList();
            return waveIds;
        }


        /// <summary>
        /// 波次指派波次拣货任务
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="rules"></param>
        public void AssignWavePickTask(string waveId, List<generate_task_rule_detail> rules)
        {
            // An empty rule list returns at once, without taking a lock.
            if (rules.Count == 0)
                return;

            try
            {
                var processor = this.Unity.Resolve<ITaskAssignProcess>();

                using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager("AssignWavePickTask", null, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    lockKey.SetExpireTime();
                    lockKey.SetWhId(CommonMethod.GetWhGid(this.Unity));
                    lockKey.Lock();

                    UnitOfWorkWrap.ProhibitCommit();
                    processor.Init(AssignType.Wave.Code());
                    foreach (var rule in rules)
                    {
                        // Rule lines with no task-assign rule are skipped; the rest are assigned
                        // one by one under the same lock.
                        if (!string.IsNullOrEmpty(rule.TASK_ASSIGN_RULE_ID))
                        {
                            // Restricts assignment to this wave's tasks that were generated from
                            // this rule and rule line.
                            var filters = new List<ConditionItem>()
                            {
                                new ConditionItem
                                {
                                    Field = nameof(wave_pick_task.WAVE_ID),
                                    Value = waveId
                                },
                                new ConditionItem
                                {
                                    Field = nameof(wave_pick_task.GENERATE_TASK_RULE_ID),
                                    Value = rule.GENERATE_TASK_RULE_ID
                                },
                                new ConditionItem
                                {
                                    Field = nameof(wave_pick_task.GENERATE_TASK_RULE_LINE_ID),
                                    Value = rule.LINE_ID
                                }
                            };

                            // Tags the conditions with the wave_pick_task table before they go to
                            // AssignByRule.
                            CommonMethod.SetTableName(TableName.wave_pick_task, filters);


                            processor.AssignByRule(rule.TASK_ASSIGN_RULE_ID, filters);
                        }

                    }

                    // A single commit covers the assignments of every rule line.
                    this.Commit();
                }

            }
            catch (Exception ex)
            {
                LogExExt.LogFullException($"{waveId}指派波次拣货任务失败:", ex);
                throw;
            }
        }

        /// <summary>
        /// 波次拣货任务指派
        /// </summary>
        /// <param name="ruleId">指派规则Id</param>
        public void AssignWavePickTask(string ruleId)
        {
            // The warehouse-scoped lock is taken before the processor is resolved and is released
            // in finally.
            var lockName = QuantumLockManagerProxy.GetQuantumLockManager<WaveStep>(nameof(AssignWavePickTask), null, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            try
            {
                lockName.SetWhId(CommonMethod.GetWhGid(this.Unity));
                lockName.Lock();
                var processor = this.Unity.Resolve<ITaskAssignProcess>();
                UnitOfWorkWrap.ProhibitCommit();
                // Same assign type as the per-wave method, but with no task filters; the processor
                // applies the rule on its own.
                processor.Init(AssignType.Wave.Code());
                processor.AssignByRule(ruleId);
                this.Commit();

            }
            finally
            {
                lockName.Dispose();
            }
        }

        /// <summary>
        /// 指派波次拣货任务（手动）
        /// </summary>
        /// <param name="type">操作方式</param>
        /// <param name="userId">指派运营人员名称</param>
        public void AssignWavePickTaskByUser(string type, string userId)
        {
            try
            {
                var processor = this.Unity.Resolve<ITaskAssignProcess>();

                using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager<WaveStep>("AssignWavePickTaskByUser", null, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    lockKey.SetWhId(CommonMethod.GetWhGid(this.Unity));
                    lockKey.Lock();

                    UnitOfWorkWrap.ProhibitCommit();
                    // The type argument goes directly to Init as the assign type, unlike the other
                    // assignment methods, which use AssignType.Wave.
                    processor.Init(type);
                    processor.AssignByUser(userId);
                    this.Commit();
                }

            }
            catch (Exception ex)
            {
                LogExExt.LogFullException($"{userId}指派波次拣货任务失败:", ex);
                throw;
            }
        }

        /// <summary>
        /// 指派格口
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="rules"></param>
        public List<AssignGridPortResult> AssignWaveGridPort(string waveId, List<generate_task_rule_detail> rules)
        {
            // An empty rule list gives an empty result, meaning nothing was left unassigned.
            if (rules.Count == 0)
                return new List<AssignGridPortResult>();

            try
            {
                var tasks = this.Unity.Resolve<CacheGenerateTaskRuleData>();
                var processor = this.Unity.Resolve<IGridPortAssignProcess>();

                // NoWait lock, so a busy grid-port assignment is not waited for.
                using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager("AssignWaveGridPort", null, null, QuantumLockManagerProxy.LockCondition.NoWait))
                {
                    lockKey.SetExpireTime();
                    lockKey.SetWhId(CommonMethod.GetWhGid(this.Unity));
                    lockKey.Lock();

                    UnitOfWorkWrap.ProhibitCommit();

                    // Only the first rule line's generate-task rule is used to find the grid-port
                    // rule.
                    tasks.Register(rules.First().GENERATE_TASK_RULE_ID);
                    var rule = tasks.GetTaskRule();
                    // A missing rule, or one without a grid-port rule, returns an empty result
                    // without committing.
                    if (rule == null || string.IsNullOrEmpty(rule.GRID_PORT_RULE_ID))
                        return new List<AssignGridPortResult>();

                    processor.Init(rule.GRID_PORT_RULE_ID);
                    processor.Assign(waveId);
                    this.Commit();
                    // Returns the conditions that matched no grid port; AssignWave turns them into
                    // message text.
                    return processor.UnAssingeds;
                }
            }
            catch (Exception ex)
            {
                LogExExt.LogFullException($"{waveId}指派格口失败:", ex);
                throw;
            }
        }

        /// <summary>
        /// 指派格口（手动）
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="ruleId"></param>
        public void AssignWaveGridPort(string waveId, string ruleId)
        {

            try
            {

                // The manual variant takes no lock and uses the rule id given by the caller.
                var processor = this.Unity.Resolve<IGridPortAssignProcess>();

                UnitOfWorkWrap.ProhibitCommit();

                processor.Init(ruleId);
                processor.Assign(waveId);
                this.Commit();

            }
            catch (Exception ex)
            {
                LogExExt.LogFullException($"{waveId}指派格口失败:", ex);
                throw;
            }
        }

        /// <summary>
        /// 指派集货位
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="generateTaskRuleId"></param>
        public void AssignWaveLocConverge(string waveId, string generateTaskRuleId)
        {
            // A null or empty rule id returns at once; this is the case AssignWave produces for an
            // empty rule list.
            if (string.IsNullOrEmpty(generateTaskRuleId))
                return;
            try
            {
                var tasks = this.Unity.Resolve<CacheGenerateTaskRuleData>();
                var processor = this.Unity.Resolve<ILocConvergeAssignProcess>();

                using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager("AssignWaveLocConverge", null, null, QuantumLockManagerProxy.LockCondition.NoWait))
                {
                    lockKey.SetExpireTime();
                    lockKey.SetWhId(CommonMethod.GetWhGid(this.Unity));
                    lockKey.Lock();

                    UnitOfWorkWrap.ProhibitCommit();

                    tasks.Register(generateTaskRuleId);
                    var rule = tasks.GetTaskRule();
                    // Returns without committing when the rule has no converge-location rule.
                    if (rule == null || string.IsNullOrEmpty(rule.LOC_CONVERGE_RULE_ID))
                        return;

                    // The converge processor needs the shared DataCollectFactory before Init.
                    processor.SetDataCollectFactory(DataCollectFactory);
                    processor.Init(rule.LOC_CONVERGE_RULE_ID);
                    processor.Assign(waveId);
                    this.Commit();
                }
            }
            catch (Exception ex)
            {
                LogExExt.LogFullException($"{waveId}指派格口失败:", ex);
                throw;
            }
        }

        #region 波次分配规则 标记整单


        private WaveAllocateWholeOrderProcessor waveAllocateWholeOrderProcessor;


        /// <summary>
        /// Created lazily on first access and then kept for later calls on this instance;
        /// WaveAutoAllocate replaces it with a fresh instance.
        /// </summary>
        public WaveAllocateWholeOrderProcessor WaveAllocateWholeOrderProcessor
        {
            get
            {
                if (waveAllocateWholeOrderProcessor == null)
                {
                    waveAllocateWholeOrderProcessor = this.Unity.Resolve<WaveAllocateWholeOrderProcessor>();
                }

                return waveAllocateWholeOrderProcessor;
            }
        }

        /// <summary>
        /// Set to true by the older allocate and stockup paths and by WavePreAllocate, and cleared
        /// only when their lock cannot be taken. Nothing here clears it after a successful run, so
        /// it stays set for later calls on the same instance.
        /// </summary>
        private bool isNeedCancelOrder;

        #region 波次自动分配
        public void WaveAutoAllocate(string waveId)
        {
            var waveRelated = this.Unity.Resolve<Wave.IWaveRelatedData>();
            var templateData = this.Unity.Resolve<CacheWaveTemplateData>();
            // Registers the wave so its template id can be read; a missing wave stops the run
            // before the finally block is reached.
            waveRelated.Register(waveId);

            if (waveRelated.GetOrder() == null)
                throw new BusinessException($"波次单[{waveId}]不存在");

            // The template is registered in the cache, so the older paths can read it back without
            // registering it again.
            templateData.Register(waveRelated.GetOrder()?.WAVE_TEMPLATE_ID);
            var template = templateData.GetWaveTemplate();

            if (template == null)
                throw new BusinessException($"波次模板不存在");
            // A fresh whole-order processor is resolved for each automatic run, so state from an
            // earlier run is not reused.
            waveAllocateWholeOrderProcessor = this.Unity.Resolve<WaveAllocateWholeOrderProcessor>();
            try
            {
                // WAVE_GENERATE_TIME picks allocate, stockup or pre-allocate. Any other value does
                // nothing, but the finally block still runs.
                if (template.WAVE_GENERATE_TIME == WaveGenerateTime.Automactic.OrdinalCode())
                {
                    WaveAllocate(waveId);
                }
                else if (template.WAVE_GENERATE_TIME == WaveGenerateTime.AfterStockup.OrdinalCode())
                {
                    WaveStockup(waveId);
                }
                else if (template.WAVE_GENERATE_TIME == WaveGenerateTime.PreAllocate.OrdinalCode())
                {
                    WavePreAllocate(waveId);
                }
            }
            catch (Exception ex)
            {
                // Sends a failure event only when the template's mode maps to an event code, and
                // then rethrows the original exception.
                var eventCode = GetWaveEventCode(template);
                if (!string.IsNullOrEmpty(eventCode))
                    SendWaveFailMessage(eventCode, waveId, ex.Message);

                throw;
            }

            finally
            {
                // Runs on both success and failure. Orders are removed only when an older or
                // unsupported path set the flag.
                if (isNeedCancelOrder)
                {
                    LogEx.LogInfo(C.R("波次剔单" + waveId));



                    RemoveShippingOrder(waveId, template);
                }
                // The order ids are read after any removal, so the hook sees only the orders still
                // in the wave.
                if (additionalProcess != null)
                    additionalProcess.Template = template;
                additionalProcess?.SetOrderIds(repo.GetQueryableByQuery<wave_detail>(x => x.WAVE_ID == waveId)
                    .Select(x => x.SHIPPING_ORDER_ID).ToList());
                additionalProcess?.Cancel(waveId);

                // Refreshes the status after removal and after the hook's cancellation.
                UpdateWaveStatus(waveId);
            }
        }

        private string GetWaveEventCode(wave_template template)
        {
            // Maps the template mode to an event code. An unknown mode gives an empty string, and
            // SendWaveFailMessage is then skipped.
            if (template.WAVE_GENERATE_TIME == WaveGenerateTime.Automactic.OrdinalCode())
            {
                return "波次单分配失败";
            }
            else if (template.WAVE_GENERATE_TIME == WaveGenerateTime.AfterStockup.OrdinalCode())
            {
                return "波次单备货失败";
            }
            else if (template.WAVE_GENERATE_TIME == WaveGenerateTime.PreAllocate.OrdinalCode())
            {
                return "波次单预分配失败";
            }
            return string.Empty;
        }

        #endregion


        #region 波次指定分配备货


        /// <summary>
        /// Like WaveAutoAllocate, but the caller chooses the mode, and the error messages come from
        /// resource keys.
        /// </summary>
        public void WaveApointAllocate(string waveId, ExcuteMode mode)
        {
            var waveRelated = this.Unity.Resolve<Wave.IWaveRelatedData>();
            var templateData = this.Unity.Resolve<CacheWaveTemplateData>();
            waveRelated.Register(waveId);

            if (waveRelated.GetOrder() == null)
                throw new BusinessException($"{string.Format(C.R("Outbound_001237"), waveId)}");

            templateData.Register(waveRelated.GetOrder()?.WAVE_TEMPLATE_ID);
            var template = templateData.GetWaveTemplate();

            if (template == null)
                throw new BusinessException($"{C.R("Outbound_000495")}");

            try
            {
                // Any mode other than Allocate runs stockup.
                if (mode == ExcuteMode.Allocate)
                {
                    WaveAllocate(waveId);
                }
                else
                {
                    WaveStockup(waveId);
                }
            }
            finally
            {
                if (isNeedCancelOrder)
                {
                    // Passes the mode on, so the removal processor knows which distribution was
                    // attempted.
                    RemoveShippingOrder(waveId, template, mode);
                }
                if (additionalProcess != null)
                    additionalProcess.Template = template;
                additionalProcess?.SetOrderIds(repo.GetQueryableByQuery<wave_detail>(x => x.WAVE_ID == waveId)
                    .Select(x => x.SHIPPING_ORDER_ID).ToList());
                additionalProcess?.Cancel(waveId);
                UpdateWaveStatus(waveId);
            }
        }

        void WaveAllocate(string waveId)
        {
            // The same template check as stockup: V1 templates go to Allocate, and all others go
            // to the per-order allocation.
            var isNewVerion = GetUsingNewWaveIds(new List<string>() { waveId }, true);

            if (isNewVerion.Any())
            {
                Allocate(waveId);
                return;
            }
            isNeedCancelOrder = true;
            WaveOrderAllocate(waveId);
        }


        void WaveOrderAllocate(string waveId)
        {
            try
            {
                // Uses the same "WaveAllocate" lock name as Allocate and Stockup.
                using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager("WaveAllocate", null, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    lockKey.SetExpireTime();
                    lockKey.SetWhId(CommonMethod.GetWhGid(this.Unity));
                    try
                    {
                        lockKey.Lock();
                    }
                    catch (BusinessException)
                    {
                        // Clears the flag on lock failure, so the caller does not remove orders
                        // that another run is holding.
                        isNeedCancelOrder = false;
                        throw;
                    }

                    var shippingOrderIds = repo.GetQueryableByQuery<wave_detail>(x => x.WAVE_ID == waveId).Select(x => x.SHIPPING_ORDER_ID).ToList();
                    var service = this.Unity.Resolve<OutboundInfoService>();

                    var template = this.Unity.Resolve<CacheWaveTemplateData>().GetWaveTemplate();
                    service.AssignAllocateRuleId = template?.ALLOCATED_RULE_ID;
                    service.SetRotationRuleId(template?.ROTATION_RULE);

                    // Allocates all the wave's orders in one call, with the template's allocate
                    // and rotation rules; the results are checked like the stockup results.
                    var result = service.AutoAllocate(string.Join(",", shippingOrderIds), null, null, true);
                    if (result.Any(x => x.IS_OK == Constant.StringBool.N))
                    {
                        var messages = result.Where(x => x.IS_OK == Constant.StringBool.N).Select(x => x.ERROR_MSG).ToList();
                        throw new BusinessException(string.Join(",", messages));
                    }
                }
            }
            catch (Exception ex)
            {
                LogExExt.LogFullException($"{waveId}执行波次分配失败:", ex);
                throw;
            }

        }

        void RemoveShippingOrder(string waveId, wave_template template, ExcuteMode? mode = null)
        {
            try
            {
                // Takes all the wave's order ids; the processor decides which of them to remove.
                var shippingOrderIds = repo.GetQueryableByQuery<wave_detail>(x => x.WAVE_ID == waveId).Select(x => x.SHIPPING_ORDER_ID).ToList();

                // The removal processor is resolved from a child container for the current
                // warehouse and is disposed with it.
                using (var unityChild = UnityTool.GetCreateChildContainer(CommonMethod.GetWh(this.Unity)))
                {
                    var processor = unityChild.Resolve<WaveRemoveOrderProcessor>();
                    processor.Init(shippingOrderIds, template);
                    if (mode.HasValue)
                        processor.WaveDistributionMode = mode.Value;
                    processor.Exceute();

                    // A wave left with no detail rows is deleted before the commit.
                    if (!repo.GetQueryableByQuery<wave_detail>(x => x.WAVE_ID == waveId).Any())
                    {
                        repo.Delete<wave>(waveId);
                    }

                    this.Commit();
                }


            }
            catch (Exception ex)
            {
                LogExExt.LogFullException("波次剔单失败:", ex);
                throw;
            }
        }

        #endregion
        #endregion



        public List<SyncResult> DeleteWaveDetail(string waveId, List<string> shippingOrderIdList)
        {

            // Each order in the wave is locked separately, keyed by the wave id and the order id,
            // with NoWait.
            using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager("波次单删除波次明细", (List<OrderDetailAction>)null))
            {
                UnitOfWorkWrap.ProhibitCommit();

                lockKey.SetWhId(CommonMethod.GetWhGid(this.Unity));

                foreach (var shippingOrderId in shippingOrderIdList)
                {
                    lockKey.Init(waveId, null, QuantumLockManagerProxy.LockCondition.NoWait, null, shippingOrderId);
                    lockKey.Lock();
                }

                // The service does the deletion and returns a result for each order.
                return this.Unity.Resolve<OutboundInfoService>().DeleteWaveDetail(waveId, string.Empty, shippingOrderIdList);
            }


        }

        public List<SyncResult> CloseWave(List<string> waveIds)
        {

            // Uses the same lock name as DeleteWaveDetail, keyed here by each wave id.
            using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager("波次单删除波次明细", (List<OrderDetailAction>)null))
            {
                UnitOfWorkWrap.ProhibitCommit();

                lockKey.SetWhId(CommonMethod.GetWhGid(this.Unity));

                foreach (var waveId in waveIds)
                {
                    lockKey.Init(waveId, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null);
                    lockKey.Lock();
                }

                return this.Unity.Resolve<IShippingWaveService>().CloseWave(waveIds);
            }


        }

        #region 波次备货根据补货任务生成多余单
        /// <summary>
        /// 作业编辑中，当拣货作业和备货作业都为取消状态时，需要进行数据重新计算处理，备货均为新建状态
        /// </summary>
        /// <param name="replenishmentId"></param>
        public void CreateExcessAllocateStockup(string replenishmentId)
        {
            var stockupService = this.Unity.Resolve<WaveStockupProcessor>();
            // Finds the waves affected by the replenishment; with none, nothing is locked or
            // written.
            var waveIds = stockupService.GetExcessAllocateWaveIds(replenishmentId);

            if (waveIds.Count == 0)
                return;

            // The first phase locks every affected wave with three retries, builds the excess
            // records, and commits.
            using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager("CreateExcessAllocateStockup", (List<OrderDetailAction>)null))
            {
                UnitOfWorkWrap.ProhibitCommit();
                lockKey.SetWhId(CommonMethod.GetWhGid(this.Unity));
                foreach (var waveId in waveIds)
                {
                    lockKey.Init(waveId, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    lockKey.Lock();
                }
                var process = this.Unity.Resolve<WaveExcessStockupPrepareDataProcess>();
                stockupService.CreateExcessAllocate(waveIds, replenishmentId, process);
                this.Commit();
            }

            // The second phase runs after the first commit, under a warehouse-wide lock, and
            // completes the excess allocation with its own commit.
            using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager("CreateExcessAllocateStockupComplete", null, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                lockKey.SetWhId(CommonMethod.GetWhGid(this.Unity));
                lockKey.Lock();
                var process = this.Unity.Resolve<WaveExcessStockupPrepareDataProcess>();
                stockupService.ExcessAllocateComplete();
                this.Commit();
            }


        }



        #endregion

        #region 波次单明细取消新建并删除取消单号
        public List<SyncResult> WaveDetailCancelToNewAndDelete(string waveId, List<string> shippingOrderIds)
        {
            List<SyncResult> result = new List<SyncResult>();
            // The lock is keyed by the wave id with three retries and is released in finally.
            var lockWaveId = QuantumLockManagerProxy.GetQuantumLockManager("WaveDetailCancelToNewAndDelete", waveId, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);

            try
            {
                lockWaveId.SetWhId(CommonMethod.GetWhGid(unity));
                lockWaveId.Lock();
                var service = this.Unity.Resolve<ShippingOrderAppService>();
                // Passes the backing field, not the lazy property, so it is null unless an earlier
                // call on this instance created the whole-order processor.
                service.SetPreProcess(waveAllocateWholeOrderProcessor);
                service.SetAdditionalProcess(orderAdditionalProcess);
                // The cancel-to-new results for each order are collected and returned after the
                // lock is released.
                result.AddRange(service.WholeOrderCancelToNew(shippingOrderIds));
            }
            finally
            {
                lockWaveId.Dispose();
            }

            return result;
        }
        #endregion
    }
}
