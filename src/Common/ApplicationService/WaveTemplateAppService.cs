/*
 * Creates outbound waves from wave templates, creates and edits templates, and runs a template as
 * a simulation. Wave creation takes a warehouse-wide lock for each template and gathers the
 * template's orders. It runs the wave step on each order, splits the orders into waves and creates
 * the wave records. It then commits through AppServiceCommon.Commit with a callback that logs,
 * starts a background next-flow task, recomputes order flows and updates wave statuses. The data
 * collector, additional process and wave filter are optional and are handed in through setters.
 * The simulation runs CreateWaves and the later wave steps inside a database transaction that its
 * finally block rolls back, and it feeds each stage's data to a result process whose unique id it
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.Common.Processor.WaveProcessor.Filter;
using SCM.WMS7.Service.Common.Processor.ValidationFactory.Standard.WaveTemplate;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.RoleManage.DTO;

using static System.Collections.Specialized.BitVector32;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.Framework;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;

using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect.DTO;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.SimulateFunction;
using ss.emcs.wms.wm.wmi.operate;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 波次模板业务逻辑处理
    /// </summary>
    public partial class WaveTemplateAppService : IAppService
    {
        /// <summary>
        /// Work context from which the constructor and each method resolve their collaborators.
        /// SimulateExecute and the background task also draw their scoped contexts from it.
        /// </summary>
        private IWmsWorkContext unity;

        /// <summary>
        /// Public so the unit-of-work objects can be reached through the instance that is passed as
        /// this to AppServiceCommon.Commit.
        /// </summary>
        public UnitOfWork<scmwmsContext> UnitOfWork => unitOfWork;
        public EFEx.UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        /// <summary>
        /// Used directly for the reads and updates in RefreshOrderFlow, WaveGenerateTimeProcess and
        /// SimulateCreateWave.
        /// </summary>
        private CrudRepositoryBase repo;
        //模板处理
        private IFunctionStatusProxyService functionStatusProxy;
        /// <summary>
        /// Stays null until SetAdditionalProcess is called. When set, it gets the template and each
        /// wave's orders, and it supplies the orders whose flow RefreshOrderFlow recomputes.
        /// </summary>
        private ICreateWaveAdditionProcess additionalProcess;
        /// <summary>
        /// Optional; when set, Filter receives the split wave dictionary before any wave is
        /// created, so it can change which waves go ahead.
        /// </summary>
        private IWaveFilterProcess waveFilterProcess;
        /// <summary>
        /// Drives Create and Edit: it is Init'ed with the template id and then writes the master
        /// row, the constraints and the regenerated filter.
        /// </summary>
        private IWaveTemplateProcessService WaveTemplateProcess;
        /// <summary>
        /// Used by Create and Edit for rotations. In CreateWaves and CreateWavesOld, a local of the
        /// same name resolved as the concrete WaveTemplateService shadows this field.
        /// </summary>
        private IWaveTemplateService waveTemplateService;
        /// <summary>
        /// Backing field for DataCollectFactory. It is either set by SetDataCollectFactory or
        /// resolved from the work context on the first read.
        /// </summary>
        private IBusinessFunctionDataCollectFactory dataCollectFactory;

        /// <summary>
        /// Resolves the unit of work, repository and template services eagerly. The additional
        /// process, wave filter and data collector are left unset until their setters or first use.
        /// </summary>
        public WaveTemplateAppService(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            this.unitOfWorkWrap = unity.Resolve<EFEx.UnitOfWorkWrap<scmwmsContext>>();
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.functionStatusProxy = unity.Resolve<IFunctionStatusProxyService>();
            this.WaveTemplateProcess = unity.Resolve<IWaveTemplateProcessService>();
            this.waveTemplateService = unity.Resolve<IWaveTemplateService>();
        }

        /// <summary>The collector set by SetDataCollectFactory, else the work context's.</summary>
        private IBusinessFunctionDataCollectFactory DataCollectFactory => dataCollectFactory ?? (dataCollectFactory = unity.Resolve<IBusinessFunctionDataCollectFactory>());

        /// <summary>
        /// Replaces the collector at any time, because DataCollectFactory reads this field first.
        /// SimulateExecute hands the same collector to the result process, WaveAppService and
        /// SearchWaveOrderData so all of them record into one data set.
        /// </summary>
        public void SetDataCollectFactory(IBusinessFunctionDataCollectFactory dataCollectFactory)
        {
            this.dataCollectFactory = dataCollectFactory;
        }
        /// <summary>
        /// Must be called before CreateWaves for the additional cancel and flow refresh to run.
        /// </summary>
        public void SetAdditionalProcess(ICreateWaveAdditionProcess additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }
        /// <summary>
        /// Must be called before CreateWaves; otherwise the split waves go ahead unfiltered.
        /// </summary>
        public void SetWaveFilterProcess(IWaveFilterProcess waveFilterProcess)
        {
            this.waveFilterProcess = waveFilterProcess;
        }

        /// <summary>
        /// 根据用户选择的波次模板按照不同的生成规则生成波次
        /// </summary>
        /// <param name="ids">模板的uuid列表</param>
        /// <param name="conditions">前台批量操作的条件</param>
        /// <returns>返回操作结果集</returns>
        public List<SyncResult> CreateWavesOld(List<string> ids, List<ConditionItem> conditions = null)
        {
            // Tracking settings apply to the whole call, so they are made once before the loop.
            // The ids list must not be null, since Count is read right after.
            UnitOfWorkWrap.UsingNewTracking(); //不能用unitOfWorkWrap.Scoped(); 因为实体为自动事务提交，无法通过using回滚。若锁定回滚，则回滚不了
            UnitOfWorkWrap.SetDetachedCommitted(true);
            var rtn = new List<SyncResult>();
            if (ids.Count == 0)
            {
                return rtn;
            }
            // Only the first template that completes adds a Y entry. For ids [A, B] where both
            // succeed, rtn holds one Y entry for A. Failures add an N entry each.
            var isSuccess = false;
            // Resolved once per call and reused for every template in the loop. Per-template state
            // is reset through Register and Init on each id.
            var waveTemplateService = unity.Resolve<WaveTemplateService>();
            var templateCanExecuteFactory = unity.Resolve<TemplateCanExecuteFactory>();
            var waveProcessor = unity.Resolve<WaveProcessor>();
            var waveService = unity.Resolve<IWaveService>();
            var relatedShippingData = unity.Resolve<CacheShippingOrderRelatedData>();
            var waveTemplateData = unity.Resolve<CacheWaveTemplateData>();
            IBusinessLog businessLog = unity.Resolve<IBusinessLog>();
            // 一次性出库单操作，减少效能损耗
            waveProcessor.Prepare(new ShippingOrderOptions());
            // As the wave task's processes do after Prepare: the new order update (the wave step is done, the order
            // status left to the other steps: WaveProcessor.AllDetailStatus) and the order data of the work context.
            waveProcessor.IsUsedNewUpdateOrder = true;
            // The processor reads orders from the same cache that Fill and Register load below.
            waveProcessor.SetRelatedData(relatedShippingData);
            foreach (var id in ids)
            {
                try
                {
                    // One lock name for the whole warehouse, so template runs there are
                    // serialized. The expiry is 1000*60*10 = 600000 ms, ten minutes. The using
                    // declaration releases the lock at the end of each iteration, including on
                    // continue and on an exception.
                    using var lockmanager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateWaveByTemplate");
                    lockmanager.SetExpireTime(1000 * 60 * 10);
                    lockmanager.SetWhId(CommonMethod.GetWhGid(unity));
                    lockmanager.Lock();
                    // The template is registered in the cache before Init and validation. Any
                    // exception from these three steps lands in the outer catch and gives this
                    // template an N entry.
                    waveTemplateData.Register(id);
                    waveTemplateService.Init(id);
                    templateCanExecuteFactory.SetTemplateId(id).Build().Valid();
                    // 记录生成波次日志
                    wave_log waveLog = waveService.CreateLog(id);
                    // The wave log's transaction id ties the business log lines written for this
                    // template together.
                    businessLog.TransactionId = waveLog.TRANSACTION_ID;
                    businessLog.AppendExecuteDateFormat(C.R("OutboundInfoService_000230"), id);
                    // 获取模板信息
                    wave_template template = waveTemplateData.GetWaveTemplate();
                    var waveRenturns = waveTemplateService.SearchWaveRenturn(id, conditions);
                    // For visual-allocatable or cancellable templates, WaveGenerateTimeProcess
                    // drops orders that a simulated allocation and removal would take out.
                    // orderNum therefore counts the orders left after that pass.
                    waveRenturns = WaveGenerateTimeProcess(waveRenturns, template);
                    int orderNum = waveRenturns.Count;
                    businessLog.AppendFormat(C.R("OutboundInfoService_000233") + ":<b style='color:red'>{0}</b>", orderNum);

                    //先提交这儿操作的更新
                    UnitOfWorkWrap.ProhibitCommit();
                    var orderIds = waveRenturns.Select(n => n.SHIPPING_ORDER_ID).ToList();
                    // The orders, their steps and step lines are kept in memory, so the instances tracked for each order take its wave
                    // id and steps (SetWaveId, DeleteProcessList) until the commit.
                    relatedShippingData.Fill(orderIds, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>());
                    // Templates that generate at order placement or immediately make the processor
                    // ignore status for the orders processed below.
                    if (template.WAVE_GENERATE_TIME.IsIn(WaveGenerateTime.PlacedOrder.OrdinalCode(), WaveGenerateTime.Immediately.OrdinalCode()))
                    {
                        waveProcessor.SetIsProcessIgnoreStatus(true);
                    }
                    // Only a BusinessException on one order is caught here. That order gets its
                    // own N entry and is left out, while any other exception aborts the whole
                    // template through the outer catch.
                    List<string> removeOrderIds = new List<string>(orderIds.Count);
                    foreach (var orderId in orderIds)
                    {
                        try
                        {
                            relatedShippingData.Register(orderId);//注意，在工作单元事务提交之前，加载当前出库单相关数据是在内存
                            UnitOfWorkWrap.TrackingOrder(relatedShippingData);//这块必须在加载CacheOrderRelatedShippingData后面立马调用
                            waveProcessor.Exceute(orderId);
                        }
                        catch (BusinessException ex)
                        {
                            removeOrderIds.Add(orderId);
                            LogExExt.LogFullException("执行波次模板[出库单修改]异常", ex);
                            rtn.Add(new SyncResult() { WH_ID = "", DATA_ID = id, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                        }
                    }

                    if (removeOrderIds.Count > 0)
                    {
                        // Failed orders are removed from the search rows before splitting, so they
                        // never join a wave.
                        waveRenturns.RemoveAll(n => removeOrderIds.Contains(n.SHIPPING_ORDER_ID));
                    }

                    //模板生成波次处理
                    Dictionary<string, List<WavePreViewDTO>> waves = waveTemplateService.SplitWave(waveRenturns);
                    if (waveFilterProcess != null)
                    {
                        waveFilterProcess.Filter(waves);
                    }
                    businessLog.AppendFormat($"生成{waves.Count}个波次");
                    // No wave after split and filter: the log is written, an N entry with the
                    // resource message is added, and the loop moves on, releasing the lock.
                    if (waves.Count == 0)
                    {
                        businessLog.Log();
                        rtn.Add(new SyncResult() { WH_ID = "", DATA_ID = id, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("Outbound_000278") });
                        continue;
                    }

                    // Recomputed from the waves, because the filter may have left fewer orders
                    // than the search returned.
                    orderIds = waves.SelectMany(x => x.Value).Select(x => x.SHIPPING_ORDER_ID).ToList();
                    //尝试修改耗时且卡的操作，db的update操作是码表，会囊括其他订单数据，尽量考虑用EF的track
                    relatedShippingData.Fill(orderIds);

                    // Logs the orders found against the orders placed in waves. For example, 10
                    // found with 2 failing gives SetLogData(10, 8).
                    waveService.SetLogData(orderNum, waves.Sum(n => n.Value.Count));
                    List<string> waveIds = new List<string>();
                    // Passed to DeleteProcessList for every order of every wave of this template.
                    List<int> excludeFlowStatus = template.GetExcludeFlowStatus();
                    List<string> flowOrderIds = new List<string>();
                    foreach (var wave in waves)
                    {
                        var orderIdList = wave.Value.Select(n => n.SHIPPING_ORDER_ID).ToList();

                        foreach (var shippingOrderPreView in wave.Value)
                        {
                            // Init selects the order that SetWaveId and DeleteProcessList then act
                            // on, so the three calls keep this order.
                            waveProcessor.Init(shippingOrderPreView.SHIPPING_ORDER_ID);
                            waveProcessor.SetWaveId(shippingOrderPreView.WAVE_ID);
                            waveProcessor.DeleteProcessList(excludeFlowStatus);
                        }
                        // waveIds feeds the background next-flow task and UpdateWaveStatus inside
                        // the commit callback.
                        waveIds.Add(wave.Value.First().WAVE_ID);
                        string newWaveId = waveService.Create(id, orderIdList, waveLog);

                        if (additionalProcess != null)
                        {
                            additionalProcess.Template = template;
                        }
                        additionalProcess?.SetOrderIds(orderIdList);
                        additionalProcess?.Cancel(wave.Value.First().WAVE_ID);
                        flowOrderIds.AddRange(additionalProcess?.GetProcessOrderIds());
                    }

                    // The callback's closures capture this template's orderIds and waveIds, which
                    // are locals of the current iteration.
                    AppServiceCommon.Commit(this, () =>
                    {
                        businessLog.Log();
                        // The background task works on its own warehouse context. It resolves a
                        // fresh WaveProcessor and cache instead of reusing this request's
                        // instances.
                        new TaskContextWithWh(unity).RunAsync(taskUnity =>
                        {
                            WaveProcessor taskWaveProcessor = taskUnity.Resolve<WaveProcessor>();
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity, null);
                            taskWaveProcessor.DoUdfNextFlow(waveIds, udfProcess =>
                            {
                                CacheShippingOrderRelatedData taskShippingOrderCache = taskUnity.Resolve<CacheShippingOrderRelatedData>();
                                CacheOwnerInfo cacheOwnerInfo = taskUnity.Resolve<CacheOwnerInfo>();
                                var taskOrderDetailData = new List<shipping_order_detail>();
                                taskShippingOrderCache.Fill(orderIds, details: taskOrderDetailData);
                                // Registers each owner's distinct SKUs and SKU rules. For example,
                                // owner O1 with detail SKUs S1, S1, S2 gets AddSkus(O1, [S1, S2]).
                                foreach (var grp in taskOrderDetailData.GroupBy(n => n.OWNER_ID))
                                {
                                    var skuIds = grp.Select(n => n.SKU_ID).Distinct().ToArray();
                                    cacheOwnerInfo.AddSkus(grp.Key, skuIds);
                                    cacheOwnerInfo.AddSkuRules(grp.Key, skuIds);
                                }
                                udfProcess.SetOwnerData(cacheOwnerInfo);
                                udfProcess.SetRelatedData(taskShippingOrderCache);
                            });
                        });

                        RefreshOrderFlow(flowOrderIds);
                        UpdateWaveStatus(waveIds, template);
                    });

                    // Only the first template that reaches this point reports success. Later
                    // successes in the same call add no entry.
                    if (!isSuccess)
                    {
                        rtn.Add(new SyncResult() { IS_OK = "Y", DATA_ID = id });
                        isSuccess = true;
                    }
                }
                catch (Exception ex)
                {
                    // The failed template's pending work (its orders flagged in memory, a wave not yet saved) is
                    // dropped, so no later commit of the request writes it.
                    UnitOfWorkWrap.Reset();
                    rtn.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message, DATA_ID = id });
                    LogExExt.LogFullException("执行波次模板失败", ex);
                }
            }
            return rtn;
        }

        /// <summary>
        /// Same flow as CreateWavesOld, with four differences. The templates are loaded into the
        /// cache in one batch. The orders are split into waves first and run through the wave step
        /// afterwards. Failed orders are pulled out of their waves. The success entry carries the
        /// created wave ids in NEW_ID.
        /// </summary>
        public List<SyncResult> CreateWaves(List<string> ids, List<ConditionItem> conditions = null)
        {
            UnitOfWorkWrap.UsingNewTracking(); //不能用unitOfWorkWrap.Scoped(); 因为实体为自动事务提交，无法通过using回滚。若锁定回滚，则回滚不了
            UnitOfWorkWrap.SetDetachedCommitted(true);
            var rtn = new List<SyncResult>();
            if (ids.Count == 0)
            {
                return rtn;
            }
            // Only the first template that completes adds a Y entry; failures add an N entry each.
            var isSuccess = false;
            var waveTemplateService = unity.Resolve<WaveTemplateService>();
            var templateCanExecuteFactory = unity.Resolve<TemplateCanExecuteFactory>();
            var waveProcessor = unity.Resolve<WaveProcessor>();
            var waveService = unity.Resolve<IWaveService>();
            var relatedShippingData = unity.Resolve<CacheShippingOrderRelatedData>();
            var waveTemplateData = unity.Resolve<CacheWaveTemplateData>();
            IBusinessLog businessLog = unity.Resolve<IBusinessLog>();
            // 一次性出库单操作，减少效能损耗
            waveProcessor.Prepare(new ShippingOrderOptions());
            // As the wave task's processes do after Prepare: the new order update (the wave step is done, the order
            // status left to the other steps: WaveProcessor.AllDetailStatus) and the order data of the work context.
            waveProcessor.IsUsedNewUpdateOrder = true;
            waveProcessor.SetRelatedData(relatedShippingData);
            // Loads every requested template into the cache at once. Register below then selects
            // the one for each iteration.
            waveTemplateData.Fill(ids);
            foreach (var id in ids)
            {
                try
                {
                    // Warehouse-wide lock with an expiry of 1000*60*10 = 600000 ms. The using
                    // declaration releases it when each iteration ends, also on continue or an
                    // exception.
                    using var lockmanager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateWaveByTemplate");
                    lockmanager.SetExpireTime(1000 * 60 * 10);
                    lockmanager.SetWhId(CommonMethod.GetWhGid(unity));
                    lockmanager.Lock();
                    waveTemplateData.Register(id);
                    waveTemplateService.Init(id);
                    // Any exception from registration, Init or validation falls into the outer
                    // catch and gives this template an N entry.
                    templateCanExecuteFactory.SetTemplateId(id).Build().Valid();
                    // 记录生成波次日志
                    wave_log waveLog = waveService.CreateLog(id);
                    businessLog.TransactionId = waveLog.TRANSACTION_ID;
                    businessLog.AppendExecuteDateFormat(C.R("OutboundInfoService_000230"), id);
                    // 获取模板信息
                    wave_template template = waveTemplateData.GetWaveTemplate();
                    var waveRenturns = waveTemplateService.SearchWaveRenturn(id, conditions);
                    // orderNum counts the orders left after WaveGenerateTimeProcess has dropped
                    // those that the simulated allocation and removal take out.
                    waveRenturns = WaveGenerateTimeProcess(waveRenturns, template);
                    int orderNum = waveRenturns.Count;
                    businessLog.AppendFormat(C.R("OutboundInfoService_000233") + ":<b style='color:red'>{0}</b>", orderNum);

                    //先提交这儿操作的更新
                    UnitOfWorkWrap.ProhibitCommit();
                    var orderIds = waveRenturns.Select(n => n.SHIPPING_ORDER_ID).ToList();
                    // The orders, their steps and step lines are kept in memory, so the instances tracked for each order take its wave
                    // id and steps (SetWaveId, DeleteProcessList) until the commit.
                    relatedShippingData.Fill(orderIds, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>());
                    // Generation at order placement or immediately makes the processor ignore
                    // status for the orders processed below.
                    if (template.WAVE_GENERATE_TIME.IsIn(WaveGenerateTime.PlacedOrder.OrdinalCode(), WaveGenerateTime.Immediately.OrdinalCode()))
                    {
                        waveProcessor.SetIsProcessIgnoreStatus(true);
                    }

                    //模板生成波次处理
                    Dictionary<string, List<WavePreViewDTO>> waves = waveTemplateService.SplitWave(waveRenturns);
                    if (waveFilterProcess != null)
                    {
                        waveFilterProcess.Filter(waves);
                    }
                    businessLog.AppendFormat($"生成{waves.Count}个波次");
                    // No wave after split and filter: the log is written, an N entry with the
                    // resource message is added, and the loop moves on.
                    if (waves.Count == 0)
                    {
                        businessLog.Log();
                        rtn.Add(new SyncResult() { WH_ID = "", DATA_ID = id, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("Outbound_000278") });
                        continue;
                    }

                    // Only orders that remain in a wave after split and filter go through the wave
                    // step. Orders the filter dropped are never processed.
                    orderIds = waves.SelectMany(x => x.Value).Select(x => x.SHIPPING_ORDER_ID).ToList();
                    //尝试修改耗时且卡的操作，db的update操作是码表，会囊括其他订单数据，尽量考虑用EF的track
                    List<string> removeOrderIds = new List<string>(orderIds.Count);
                    // A BusinessException on one order adds an N entry and marks the order for
                    // removal. Any other exception aborts the template through the outer catch.
                    foreach (var orderId in orderIds)
                    {
                        try
                        {
                            relatedShippingData.Register(orderId);//注意，在工作单元事务提交之前，加载当前出库单相关数据是在内存
                            UnitOfWorkWrap.TrackingOrder(relatedShippingData);//这块必须在加载CacheOrderRelatedShippingData后面立马调用
                            waveProcessor.Exceute(orderId);
                        }
                        catch (BusinessException ex)
                        {
                            removeOrderIds.Add(orderId);
                            LogExExt.LogFullException("执行波次模板[出库单修改]异常", ex);
                            rtn.Add(new SyncResult() { WH_ID = "", DATA_ID = id, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                        }
                    }

                    // The waves were split before this loop, so a failed order is taken out of its wave (and a wave
                    // left without orders is dropped).
                    if (removeOrderIds.Count > 0)
                    {
                        waveRenturns.RemoveAll(n => removeOrderIds.Contains(n.SHIPPING_ORDER_ID));
                        // ToList takes a snapshot, so entries can be removed from the dictionary
                        // during the loop. For example, W1 [o1, o2] with o2 failed becomes W1
                        // [o1], and W2 [o3] with o3 failed is removed.
                        foreach (var wave in waves.ToList())
                        {
                            wave.Value.RemoveAll(n => removeOrderIds.Contains(n.SHIPPING_ORDER_ID));
                            if (wave.Value.Count == 0) waves.Remove(wave.Key);
                        }
                    }

                    // If every order failed, waves is empty here: no wave is created, but the
                    // commit below still runs. The count logged is orderNum against the orders
                    // still in waves.
                    waveService.SetLogData(orderNum, waves.Sum(n => n.Value.Count));
                    List<string> waveIds = new List<string>();
                    List<string> newWaveIds = new List<string>();
                    // Handed to DeleteProcessList for each order of every wave.
                    List<int> excludeFlowStatus = template.GetExcludeFlowStatus();
                    List<string> flowOrderIds = new List<string>();
                    foreach (var wave in waves)
                    {
                        var orderIdList = wave.Value.Select(n => n.SHIPPING_ORDER_ID).ToList();

                        foreach (var shippingOrderPreView in wave.Value)
                        {
                            // Init selects the order, which then gets its preview wave id; the
                            // step lines matching the excluded statuses go to DeleteProcessList.
                            waveProcessor.Init(shippingOrderPreView.SHIPPING_ORDER_ID);
                            waveProcessor.SetWaveId(shippingOrderPreView.WAVE_ID);
                            waveProcessor.DeleteProcessList(excludeFlowStatus);
                        }
                        waveIds.Add(wave.Value.First().WAVE_ID);
                        string newWaveId = waveService.Create(id, orderIdList, waveLog);
                        // GetOrder returns the wave record that Create just built, and its WAVE_ID
                        // joins NEW_ID.
                        newWaveIds.Add(waveService.GetOrder().WAVE_ID);
                        // All additional work runs only when SetAdditionalProcess supplied a
                        // process. It receives the template, this wave's orders and the preview
                        // wave id, and it returns orders for the flow refresh.
                        if (additionalProcess != null)
                        {
                            additionalProcess.Template = template;
                            additionalProcess?.SetOrderIds(orderIdList);
                            additionalProcess?.Cancel(wave.Value.First().WAVE_ID);
                            flowOrderIds.AddRange(additionalProcess?.GetProcessOrderIds());
                        }

                    }

                    // The closures capture this iteration's orderIds and waveIds.
                    AppServiceCommon.Commit(this, () =>
                    {
                        businessLog.Log();
                        // The background task resolves its own processor and cache from a new
                        // warehouse context instead of using this request's instances.
                        new TaskContextWithWh(unity).RunAsync(taskUnity =>
                        {
                            WaveProcessor taskWaveProcessor = taskUnity.Resolve<WaveProcessor>();
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity, null);
                            taskWaveProcessor.DoUdfNextFlow(waveIds, udfProcess =>
                            {
                                CacheShippingOrderRelatedData taskShippingOrderCache = taskUnity.Resolve<CacheShippingOrderRelatedData>();
                                CacheOwnerInfo cacheOwnerInfo = taskUnity.Resolve<CacheOwnerInfo>();
                                var taskOrderDetailData = new List<shipping_order_detail>();
                                taskShippingOrderCache.Fill(orderIds, details: taskOrderDetailData);
                                // Per owner, registers the distinct SKUs of its details. For
                                // example, owner O1 with SKUs S1, S1, S2 gets [S1, S2].
                                foreach (var grp in taskOrderDetailData.GroupBy(n => n.OWNER_ID))
                                {
                                    var skuIds = grp.Select(n => n.SKU_ID).Distinct().ToArray();
                                    cacheOwnerInfo.AddSkus(grp.Key, skuIds);
                                    cacheOwnerInfo.AddSkuRules(grp.Key, skuIds);
                                }
                                udfProcess.SetOwnerData(cacheOwnerInfo);
                                udfProcess.SetRelatedData(taskShippingOrderCache);
                            });
                        });

                        RefreshOrderFlow(flowOrderIds);
                        UpdateWaveStatus(waveIds, template);
                    });

                    if (!isSuccess)
                    {
                        // NEW_ID joins this template's new wave ids with commas, for example
                        // "W1,W2". Only the first successful template in the call reports it.
                        rtn.Add(new SyncResult() { IS_OK = "Y", DATA_ID = id, NEW_ID = string.Join(",", newWaveIds.ToArray()) });
                        isSuccess = true;
                    }
                }
                catch (Exception ex)
                {
                    // The failed template's pending work (its orders flagged in memory, a wave not yet saved) is
                    // dropped, so no later commit of the request writes it.
                    UnitOfWorkWrap.Reset();
                    rtn.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message, DATA_ID = id });
                    LogExExt.LogFullException("执行波次模板失败", ex);
                }
            }
            return rtn;
        }
        /// <summary>
        /// 重算订单的作业流程（ORDER_OPERATION_FLOW）：附加处理改过流程的订单
        /// </summary>
        private void RefreshOrderFlow(List<string> orderIds)
        {
            // Distinct, because several waves' additional processing can return the same order. An
            // order without a shipping_process row is skipped.
            foreach (var orderId in orderIds.Distinct())
            {
                var process = repo.GetByQuery<shipping_process>(n => n.SHIPPING_ORDER_ID == orderId).FirstOrDefault();
                if (process == null)
                {
                    continue;
                }
                var processList = repo.GetByQuery<shipping_process_list>(n => n.ORDER_ID == orderId);
                // Rebuilds the flow from the order's current step lines with the "OT" code and
                // saves it through the repository.
                process.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(orderId, process.ORDER_OPERATION_FLOW, processList, "OT");
                repo.Update(process);
            }
        }

        /// <summary>
        /// 更新生成的波次状态
        /// </summary>
        private void UpdateWaveStatus(List<string> waveIds, wave_template template)
        {
            // Resolved once, then applied to each distinct wave id with an empty first argument
            // and the warehouse of the current context.
            var outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            var wh = CommonMethod.GetWh(unity);
            foreach (var waveId in waveIds.Distinct())
            {
                outboundCommonMethod.UpdateWaveStatus(string.Empty, waveId, wh, unity, true);
            }
        }

        /// <summary>
        /// Only visual-allocatable or cancellable templates are filtered. For other generate times,
        /// or an empty list, the same list is returned untouched; otherwise it is changed in place
        /// and returned.
        /// </summary>
        private List<WaveRenturn> WaveGenerateTimeProcess(List<WaveRenturn> waveRenturns, wave_template template)
        {
            if (!waveRenturns.Any() || template.WAVE_GENERATE_TIME.IsNotIn(WaveGenerateTime.VisualAllocatable.OrdinalCode(), WaveGenerateTime.Cancellable.OrdinalCode()))
            {
                return waveRenturns;
            }
            WHConfigQueryDTO wh = CommonMethod.GetWh(unity);
            var removeOrderIds = new List<string>();

            // Part-allocated orders are read in one query before the loop, so each Allocate call
            // only checks membership in memory.
            var orderIds = waveRenturns.Select(x => x.SHIPPING_ORDER_ID).ToList();
            //需要查询状态为"部分分配"的订单
            var partAllocateOrderIds = repo.GetQueryableByQuery<shipping_order>(x => orderIds.Contains(x.SHIPPING_ORDER_ID) &&
            x.ORDER_STATUS_SC == OrderStatus.PartAllocated, false).Select(x => x.SHIPPING_ORDER_ID).ToList();

            // Two child containers for each order, each disposed after its step, so allocation and
            // removal resolve their objects in separate scopes.
            foreach (string orderId in orderIds)
            {
                //模拟分配订单
                using (var scopedContainer = wh.GetCreateChildContainer())
                {
                    var scopedUnity = (scopedContainer.WorkContext) as IWmsWorkContext;
                    // Only orders that were already part allocated may end part allocated.
                    Allocate(orderId, template, scopedUnity, partAllocateOrderIds.Contains(orderId));
                }
                //模拟从波次移除订单
                using (var scopedContainer = wh.GetCreateChildContainer())
                {
                    var scopedUnity = (scopedContainer.WorkContext) as IWmsWorkContext;
                    // Collects the orders the removal processor takes out. Those are dropped from
                    // the list after the loop.
                    removeOrderIds.AddRange(RemoveShippingOrder(new List<string> { orderId }, template, scopedUnity));
                }

            }

            if (removeOrderIds.Any())
            {
                waveRenturns.RemoveAll(x => removeOrderIds.Contains(x.SHIPPING_ORDER_ID));
            }

            return waveRenturns;
        }

        /// <summary>
        /// Throws when the function status is locked and its locked ids include this template. The
        /// message shows the template id and the lock time.
        /// </summary>
        /// <summary>
        /// Allocates the order in the given scope with the template's allocation and rotation
        /// rules; an order already part allocated may stay part allocated.
        /// </summary>
        private void Allocate(string orderId, wave_template template, IWmsWorkContext scopedUnity, bool isPartAllocated)
        {
            // Uses the template's allocation rule and rotation rule. Partial allocation is allowed
            // only when isPartAllocated is true.
            scopedUnity.Resolve<AllocationAppService>().AutoAllocateAsPossible(orderId, null, new ShippingOrderAllocationOptions
            {
                AllocateRuleId = template.ALLOCATED_RULE_ID,
                RotationRuleId = template.ROTATION_RULE,
                AllowPartAllocation = isPartAllocated
            });
        }

        /// <summary>
        /// Runs the template's wave removal over the orders in the given scope (as WaveAppService
        /// removes orders from a wave) and gives back the orders it removed.
        /// </summary>
        private List<string> RemoveShippingOrder(List<string> orderIds, wave_template template, IWmsWorkContext scopedUnity)
        {
            var processor = scopedUnity.Resolve<WaveRemoveOrderProcessor>();
            processor.Init(orderIds, template);
            processor.Exceute();
            // A null RemoveOrderIds becomes an empty list, so callers can always AddRange the
            // result.
            return processor.RemoveOrderIds ?? new List<string>();
        }

        /// <summary>
        /// Creates the template's waves (CreateWaves) and gives back the ids of the waves it made;
        /// a failure is thrown as the business error it reported.
        /// </summary>
        private List<string> SimulateCreateWave(string templateId)
        {
            // New waves are found by difference. For example, ids [W1] before and [W1, W2, W3]
            // after give [W2, W3].
            var waveIdsBefore = repo.GetQueryableByQuery<wave>(n => n.WAVE_TEMPLATE_ID == templateId, false).Select(n => n.WAVE_ID).ToList();
            var results = CreateWaves(new List<string> { templateId });
            // Any N entry, even one for a single failed order, becomes the exception, though waves
            // for other orders may already exist.
            var failed = results.FirstOrDefault(n => n.IS_OK == "N");
            if (failed != null)
            {
                throw new BusinessException(failed.ERROR_MSG);
            }
            return repo.GetQueryableByQuery<wave>(n => n.WAVE_TEMPLATE_ID == templateId, false).Select(n => n.WAVE_ID).ToList()
                .Except(waveIdsBefore).ToList();
        }

        private void CheckWaveTemplateIsLocked(FunctionStatus functionStatus, string waveTemplateId)
        {
            // Throws only when the function status is locked and this template is among the locked
            // ids. The message formats the template id and the lock time.
            if (functionStatus.IsLocked && functionStatus.DataIDList.Contains(waveTemplateId))
            {
                throw new BusinessException(string.Format(C.R("OutboundInfoService_000223"), waveTemplateId, functionStatus.LockedDateTime));
            }
        }
        /// <summary>
        /// 新增波次模板
        /// </summary>
        /// <param name="WaveTemplate">波次模板实体</param>
        /// <param name="detailConstraint">已选明细约束</param>
        /// <param name="orderConstraint">已选订单约束</param>
        /// <param name="customerConstraint">已选客户约束</param>
        /// <param name="locationConstraint">已选位置约束</param>
        /// <param name="waveTemplateRotation">轮播路由</param>
        /// <returns>返回新增的模板uuid</returns>
        public string Create(WaveTemplateEditDTOV1 WaveTemplate, List<ConstraintSetValue> detailConstraint, List<ConstraintSetValue> orderConstraint, List<ConstraintSetValue> customerConstraint, List<ConstraintSetValue> locationConstraint, List<WaveTemplateRotationEditDTO> waveTemplateRotation)
        {
            // Locks on the caller-supplied template id, so two creates for one id are serialized.
            // Create does not check function status as Edit does. waveTemplateRotation must not be
            // null, because it is enumerated.
            using var lockmanager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateWaveTemplate", WaveTemplate.WAVE_TEMPLATE_ID);
            lockmanager.SetWhId(CommonMethod.GetWhGid(unity));
            lockmanager.Lock();
            UnitOfWorkWrap.ProhibitCommit();

            WaveTemplateProcess.Init(WaveTemplate.WAVE_TEMPLATE_ID);
            //新建主表信息
            WaveTemplateProcess.Create(WaveTemplate);
            // The four keys name the constraint areas, and each value is the JSON of its list. The
            // filter is regenerated after this, so it reflects the new constraints.
            WaveTemplateProcess.SetConstraint(new Dictionary<string, string>()
            {
                { "SHIPPING_ORDER_DETAIL",detailConstraint.JsonSerializer() },//明细
                { "SHIPPING_ORDER",orderConstraint.JsonSerializer() },//订单约束
                { "CUSTOMER",customerConstraint.JsonSerializer() },//客户约束
                { "LOCATION",locationConstraint.JsonSerializer() },//位置约束
            });
            WaveTemplateProcess.RefreshWaveTemplateFilter();//重新生成过滤器
            foreach (var rotaion in waveTemplateRotation)
            {
                //添加路由轮询的模板
                waveTemplateService.CreateTemplateRotation(rotaion);
            }
            // The main row, constraints, filter and rotations are committed together here, and the
            // returned id is the one the caller supplied.
            AppServiceCommon.Commit(this);
            return WaveTemplate.WAVE_TEMPLATE_ID;
        }
        /// <summary>
        /// 编辑波次模板
        /// </summary>
        /// <param name="WaveTemplate">波次模板实体</param>
        /// <param name="detailConstraint">已选明细约束</param>
        /// <param name="orderConstraint">已选订单约束</param>
        /// <param name="waveTemplateRotation">轮播路由</param>
        /// <returns>返回修改的模板uuid</returns>
        public string Edit(WaveTemplateEditDTOV1 WaveTemplate, List<ConstraintSetValue> detailConstraint, List<ConstraintSetValue> orderConstraint, List<ConstraintSetValue> customerConstraint, List<ConstraintSetValue> locationConstraint, List<WaveTemplateRotationEditDTO> waveTemplateRotation)
        {
            //检查状态
            var functionStatus = functionStatusProxy.GetFunctionStatus(FunctionStatusId.WaveTemplate);
            // The status check comes before taking the lock, so a template listed as locked fails
            // without locking.
            CheckWaveTemplateIsLocked(functionStatus, WaveTemplate.WAVE_TEMPLATE_ID);
            //申请锁定
            using var lockmanager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("UpdateWaveTemplate", WaveTemplate.WAVE_TEMPLATE_ID);
            lockmanager.SetWhId(CommonMethod.GetWhGid(unity));
            lockmanager.Lock();
            UnitOfWorkWrap.ProhibitCommit();

            WaveTemplateProcess.Init(WaveTemplate.WAVE_TEMPLATE_ID);
            //更新主表信息
            WaveTemplateProcess.Edit(WaveTemplate);
            //删除原来的过滤条件
            WaveTemplateProcess.DeleteFilter();
            WaveTemplateProcess.SetConstraint(new Dictionary<string, string>()
            {
                { "SHIPPING_ORDER_DETAIL",detailConstraint.JsonSerializer() },//明细
                { "SHIPPING_ORDER",orderConstraint.JsonSerializer() },//订单约束
                { "CUSTOMER",customerConstraint.JsonSerializer() },//客户约束
                { "LOCATION",locationConstraint.JsonSerializer() },//位置约束
            });
            //重新生成过滤器
            WaveTemplateProcess.RefreshWaveTemplateFilter();
            //删除路由
            waveTemplateService.DeleteTemplateRotations(WaveTemplate.WAVE_TEMPLATE_ID);
            foreach (var rotaion in waveTemplateRotation)
            {
                //添加路由轮询的模板
                waveTemplateService.CreateTemplateRotation(rotaion);
            }
            AppServiceCommon.Commit(this);
            return WaveTemplate.WAVE_TEMPLATE_ID;
        }

        public string SimulateExecute(string templateId, WaveTemplateSimulateResultOptions options)
        {
            #region 功能锁定
            // NoWait condition with an expiry of 1000*60*30 = 1800000 ms, thirty minutes. The lock
            // is held until the method returns, including through the finally block.
            using var lockmanager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SimulateExecute", condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            lockmanager.SetExpireTime(1000 * 60 * 30);
            lockmanager.SetWhId(CommonMethod.GetWhGid(unity));
            lockmanager.Lock();
            #endregion
            IWaveTemplateSimulateResultProcess waveTemplateSimulateResultProcess = unity.Resolve<IWaveTemplateSimulateResultProcess>();
            waveTemplateSimulateResultProcess.SetOptions(options);
            // The result process, WaveAppService and SearchWaveOrderData share one collector, so
            // each step's output is visible to the result calculations.
            waveTemplateSimulateResultProcess.SetDataCollectFactory(DataCollectFactory);

            WaveAppService waveAppService = unity.Resolve<WaveAppService>();

            //模拟更新库存‌的service替换
            EFEx.SimulateUpdateInventoryProcess tempInvDataProcess = unity.Resolve<EFEx.SimulateUpdateInventoryProcess>();
            // The inventory updates of the steps below go through the simulated inventory process
            // that was swapped in here.
            this.UnitOfWorkWrap.SetUpdateInventoryProcess(tempInvDataProcess);

            // These flags put WaveAppService in simulation mode for the allocation, task and
            // convergence calls below.
            waveAppService.IsProhibitUpdateWave = true;
            waveAppService.IsSimulateExecute = true;
            waveAppService.SetDataCollectFactory(DataCollectFactory);
            //uuid 
            string rtn = waveTemplateSimulateResultProcess.UniqueId;
            // Everything written in the simulation runs inside this transaction, and finally rolls
            // it back.
            using var trans = UnitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                #region 生成波次
                List<string> waveIds = null;
                try
                {
                    // A failure records its error on the WaveMake step, recalculates and returns
                    // the id early. The finally block still rolls back and completes the
                    // collection.
                    waveIds = SimulateCreateWave(templateId);
                    waveTemplateSimulateResultProcess.Calculate();
                }
                catch (Exception ex)
                {
                    DataCollectFactory.GetCurrentStep(FunctionName.WaveMake)?.Error(ex);
                    waveTemplateSimulateResultProcess.Calculate();
                    return rtn;
                }
                #endregion
                #region 准备数据
                CacheWaveTemplateData cacheWaveTemplateData = unity.Resolve<CacheWaveTemplateData>();
                cacheWaveTemplateData.Register(templateId);
                wave_template template = cacheWaveTemplateData.GetWaveTemplate();

                // Inventory holding is prohibited unless the template's distribution mode is
                // Precautious.
                if (template != null && template.DISTRIBUTION_MODE != ExcuteMode.Precautious.Code())
                {
                    tempInvDataProcess.ProhibitHoldInv();
                }
                #endregion
                #region 准备单波次数据
                IBusinessFunctionStepDataCollect batchStep = DataCollectFactory.GetCurrentStep(FunctionName.WaveMake);
                SearchWaveOrderData searchWaveOrderData = unity.Resolve<SearchWaveOrderData>();
                searchWaveOrderData.SetDataCollectFactory(DataCollectFactory);
                // Each wave from the WaveMake output is previewed in place. The filter-split data
                // is removed before each one, so one wave's entry does not carry into the next.
                if (batchStep != null && batchStep.Output is SplitAndCreateWaveOutputDTO splitAndCreateWaveOutputDTO)
                {
                    //不执行波次化服务，直接就地预览
                    foreach (var wave in splitAndCreateWaveOutputDTO.Waves)
                    {
                        DataCollectFactory.Data.Remove(FunctionName.FilterSpitWaveOrder);
                        waveTemplateSimulateResultProcess.SetWaveId(wave.WaveId);
                        searchWaveOrderData.Execute(wave.WaveId, template, wave);
                        waveTemplateSimulateResultProcess.Calculate();
                    }
                }

                #endregion
                #region 准备分配数据
                // Allocation runs only for templates that generate at pay time or order placement
                // and whose allocated level is not Inaction.
                if (template.WAVE_GENERATE_TIME.IsIn(WaveGenerateTime.PayTime.OrdinalCode(), WaveGenerateTime.PlacedOrder.OrdinalCode()) &&
                    template.ALLOCATED_LEVEL != AllocatedLevel.Inaction.OrdinalCode())
                {
                    // Only waves that allocate without an exception are listed, and only these go
                    // on to task creation.
                    List<string> allocatedWaveIds = new List<string>(waveIds.Count);
                    foreach (string waveId in waveIds)
                    {
                        try
                        {
                            DataCollectFactory.Data.Remove(FunctionName.WaveAutoAllocate);
                            waveTemplateSimulateResultProcess.SetWaveId(waveId);
                            waveAppService.WaveAutoAllocate(waveId);
                            // When the whole-order processor removed orders, only the preview of
                            // the matching wave is run again with those removals.
                            if (!StringHelper.IsEmpty(waveAppService.WaveAllocateWholeOrderProcessor.RemoveOrderIds)
                                && batchStep != null
                                && batchStep.Output is SplitAndCreateWaveOutputDTO splitAndCreateWaveOutputDTO1)
                            {
                                //不执行波次化服务，直接就地预览
                                foreach (var wave in splitAndCreateWaveOutputDTO1.Waves)
                                {
                                    if (wave.WaveId != waveId)
                                    {
                                        continue;
                                    }
                                    wave.RemoveOrderIds = waveAppService.WaveAllocateWholeOrderProcessor.RemoveOrderIds;
                                    searchWaveOrderData.Execute(wave.WaveId, template, wave);
                                }
                            }
                            //记录已分配的库存数据
                            tempInvDataProcess.RecordAllocatedInv();
                            allocatedWaveIds.Add(waveId);
                            waveTemplateSimulateResultProcess.Calculate();
                        }
                        catch (Exception ex)
                        {
                            DataCollectFactory.GetCurrentStep(FunctionName.WaveAutoAllocate)?.Error(ex);
                            waveTemplateSimulateResultProcess.Calculate();
                        }
                    }
                    #endregion
                    #region 波次任务
                    // Tasks, and then convergence, run only when the template names a task
                    // generation rule.
                    if (!string.IsNullOrEmpty(template.GENERATE_TASK_RULE_ID))
                    {
                        Dictionary<string, string> waveQueueDic = new Dictionary<string, string>(waveIds.Count);
                        foreach (var waveId in allocatedWaveIds)
                        {
                            try
                            {
                                DataCollectFactory.Data.Remove(FunctionName.CreateWavePickTask);
                                waveTemplateSimulateResultProcess.SetWaveId(waveId);
                                List<generate_task_rule_detail> queueRuleDetails = waveAppService.CreateWavePickTask(waveId);
                                waveTemplateSimulateResultProcess.Calculate();
                                // Maps the wave to the first rule detail's rule id, or to null
                                // when there are no details. A wave whose task step throws gets no
                                // entry.
                                waveQueueDic.Add(waveId, queueRuleDetails.Count > 0 ? queueRuleDetails.First().GENERATE_TASK_RULE_ID : null);
                            }
                            catch (Exception ex)
                            {
                                DataCollectFactory.GetCurrentStep(FunctionName.CreateWavePickTask)?.Error(ex);
                                waveTemplateSimulateResultProcess.Calculate();
                            }
                        }
                        #endregion
                        #region 波次分配订货位收敛位置
                        // Only waves that got an entry in the task step are assigned convergence
                        // locations, each with its mapped rule id.
                        foreach (var waveQueue in waveQueueDic)
                        {
                            try
                            {
                                string waveId = waveQueue.Key;
                                DataCollectFactory.Data.Remove(FunctionName.AssignWaveLocConverge);
                                waveTemplateSimulateResultProcess.SetWaveId(waveId);
                                waveAppService.AssignWaveLocConverge(waveId, waveQueue.Value);
                                waveTemplateSimulateResultProcess.Calculate();
                            }
                            catch (Exception ex)
                            {
                                DataCollectFactory.GetCurrentStep(FunctionName.AssignWaveLocConverge)?.Error(ex);
                                waveTemplateSimulateResultProcess.Calculate();
                            }
                        }
                        #endregion
                    }
                }
                return rtn;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Cleanup runs on every exit, early return included. The rollback sits in its own
                // try, so a failed rollback still lets CollectComplete and the final Calculate
                // run.
                DataCollectFactory.Data.Remove(FunctionName.SplitAndCreateWave);
                try
                {
                    trans.Rollback();
                }
                catch { }
                waveTemplateSimulateResultProcess.CollectComplete();
                waveTemplateSimulateResultProcess.Calculate();
            }
        }
    }
}
