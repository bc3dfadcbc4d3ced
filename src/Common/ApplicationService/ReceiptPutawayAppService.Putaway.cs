using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess;
using SCM.WMS7.Service.Common.Processor.GeneratePutawayTaskProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.Putaway;
using SCM.WMS7.Service.Common.ProxyService.Dto;
using SCM.WMS7.Service.Common.ProxyService.Tools;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.ProxyService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WorkContextExts;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Document;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using PutawayProcessor = SCM.WMS7.Service.Common.Processor.PutawayProcessor;
using PutawayProcessService = SCM.WMS7.Service.Common.Processor.PutawayProcessService;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// Holds optional strategy objects that start null and are assigned only through the setters.
    /// Methods that dereference generateProcess, putawaySuggestLocProcess, generateTaskProcess,
    /// generateTaskExtraProcess or generatePutawayDetailExtraProcess without a null check need the
    /// matching setter called first on the same instance. preProcess, additionalProcess and
    /// prePutawayProcess are always invoked with ?. and may stay unset.
    /// </summary>
    public class ReceiptPutawayAppService : AppServiceBase
    {
        /// <summary>
        /// Resolved once in the constructor and used for the direct putaway_detail and
        /// putaway_task_detail queries in the receipt-wide and LPN flows.
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>
        /// When set, runs over the task details a flow produced or confirmed. It is called after
        /// the processors finish and before the final Commit, so its changes go into the same save.
        /// </summary>
        private IDataProcessor<putaway_task_detail> additionalProcess;
        /// <summary>
        /// Source of the putaway_detail rows read by GetPutawaySuggestLocs and CreatePutawayTasks.
        /// CreatePutawayTaskByLpn(string), CreatePutawayTask(List) and PutawaySuggestLocs assign it
        /// before calling them.
        /// </summary>
        private IGeneratePutawayDetailProcess generateProcess;
        /// <summary>
        /// Supplies the task-detail dictionary consumed by the batch ConfirmPutaway. Its keys are
        /// grouped by RECEIPT_ID and its values are passed through unchanged to
        /// ConfirmProcessor.SetProcessData.
        /// </summary>
        private IGeneratePutawayTaskProcess generateTaskProcess;
        /// <summary>
        /// Supplies the task-detail map for PutawayConfirm. Each value is handed to SetActualLoc
        /// for its own key alone.
        /// </summary>
        private IGeneratePutawayTaskProcessExtra generateTaskExtraProcess;
        /// <summary>
        /// Supplies the putaway_detail map for CreatePutawayTasksAndConfirm. Each value becomes the
        /// fourth argument of CreateTask for its key.
        /// </summary>
        private IGeneratePutawayDetailProcessExtra generatePutawayDetailExtraProcess;
        /// <summary>
        /// Optional step run right after the receipt is registered in the cache, before any cancel
        /// or create work in the two combined cancel/create-and-confirm methods.
        /// </summary>
        private ICommandProcessor prePutawayProcess;
        /// <summary>
        /// Buckets putaway details so that one suggestion call serves every detail sharing a group
        /// key.
        /// </summary>
        private IGroupPutawayDetailSuggestLocProcess putawaySuggestLocProcess;
        /// <summary>
        /// Runs over the finished detail-to-suggestion dictionary, after all suggestions are
        /// calculated and before any task is created from them, so it can change what CreateTask
        /// receives.
        /// </summary>
        private IRequestProcessor<Dictionary<putaway_detail, SuggectLocResponseDTO>> preProcess;
        public void SetPreProcess(IRequestProcessor<Dictionary<putaway_detail, SuggectLocResponseDTO>> preProcess)
        {
            this.preProcess = preProcess;
        }

        public void SetGenerateProcess(IGeneratePutawayDetailProcess generateProcess)
        {
            this.generateProcess = generateProcess;
        }
        /// <summary>
        /// The three SetGenerateProcess overloads are chosen by the argument's static type and fill
        /// different fields. Callers in this class cast explicitly to IGeneratePutawayDetailProcess
        /// so that the overload, and the field it fills, is fixed at compile time.
        /// </summary>
        public void SetGenerateProcess(IGeneratePutawayTaskProcess generateProcess)
        {
            this.generateTaskProcess = generateProcess;
        }
        public void SetGenerateProcess(IGeneratePutawayTaskProcessExtra generateProcess)
        {
            this.generateTaskExtraProcess = generateProcess;
        }
        public void SetGeneratePutawayDetailProcessExtra(IGeneratePutawayDetailProcessExtra generateProcess)
        {
            this.generatePutawayDetailExtraProcess = generateProcess;
        }
        public void SetGroupPutawayDetailSuggestLocProcess(IGroupPutawayDetailSuggestLocProcess putawaySuggestLocProcess)
        {
            this.putawaySuggestLocProcess = putawaySuggestLocProcess;
        }
        /// <summary>
        /// Only the repository is resolved here; every processor and cache is resolved per call
        /// from Unity.
        /// </summary>
        public ReceiptPutawayAppService(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this._repo = Unity.Resolve<CrudRepositoryBase>();
        }
        public void SetAdditionalProcess(IDataProcessor<putaway_task_detail> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }
        public void SetPrePutawayProcess(ICommandProcessor prePutawayProcess)
        {
            this.prePutawayProcess = prePutawayProcess;
        }

        #region 全部上架
        /// <summary>
        /// 生成上架任务（以订单为顺序循环）
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        public List<SyncResult> CreatePutawayTask(string receiptId)
        {
            // Produces one SyncResult per matching detail, in query order. A failure on one detail
            // is recorded and the loop moves on to the next one.
            List<SyncResult> syncResults = new List<SyncResult>();

            var inboundFunction = Unity.Resolve<InboundFunction>();
            var processor = Unity.Resolve<PutawayProcessor>();
            // The lock key "GeneralPutawayTask" plus receiptId is the same key AutoPutawayNew and
            // AutoPutawayNewV2 take. It is held across the whole loop.
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("GeneralPutawayTask", receiptId))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                qlm.Lock();
                // ProhibitCommit is called before the wrap is handed to the processor. The
                // processor's writes then go through this wrap and are saved by this.Commit once
                // per detail.
                UnitOfWorkWrap.ProhibitCommit();
                processor.SetNewUnitofWork(UnitOfWorkWrap);
                // Process data is set once for the receipt, with false as the second argument, and
                // is reused for every detail in the loop.
                processor.SetProcessData(receiptId, false);
                // Picks up every detail whose status orders below Complete, so partly processed
                // lines are included along with new ones.
                foreach (var detail in _repo.GetByQuery<putaway_detail>(x => x.RECEIPT_ID == receiptId && x.PT_STATUS_SC < PutawayStatus.Complete))
                {
                    try
                    {
                        // Asks InboundFunction for one suggested location and keeps only the
                        // first. A null or empty result raises a BusinessException, which the
                        // catch turns into an N result for this line.
                        var suggestLocs = inboundFunction.CalcPutawaySuggestLoc(detail, 1).FirstOrDefault();
                        if (string.IsNullOrEmpty(suggestLocs))
                        {
                            throw new BusinessException("建议货位为空");
                        }
                        processor.CreateTask(detail, suggestLocs);
                        // Commits per detail, so the details before a failing one stay saved. The
                        // callback sends the event log on a background task.
                        this.Commit(() =>
                        {
                            TaskContextWithWh taskUnity = new TaskContextWithWh(Unity);//使用带有仓库编号的线程拷贝上下文环境
                            TaskContextExtensions.RunAsync(taskUnity, taskUnity =>
                            {
                                var messageTool = taskUnity.Resolve<MessageTool>();
                                messageTool.SendEventLog(taskUnity, null);
                            });
                        });
                        syncResults.Add(new SyncResult { IS_OK = YesOrNo.Y });
                    }
                    catch (Exception ex)
                    {
                        // Reset drops the unsaved changes of the failed detail so the next
                        // iteration starts from a clean unit of work. The message is prefixed with
                        // the detail's LINE_ID.
                        UnitOfWorkWrap.Reset();
                        syncResults.Add(new SyncResult { IS_OK = YesOrNo.N, ERROR_MSG = $"上架明细行号{detail.LINE_ID},{ex.Message}" });
                    }
                }
            }
            return syncResults;
        }
        /// <summary>
        /// 全部上架的上架任务确认
        /// </summary>
        /// <param name="receiptId"></param>
        public void ConfirmPutaway(string receiptId)
        {
            // Confirms every task detail of the receipt that is still Processing, in a single
            // processor call and a single commit.
            var processor = Unity.Resolve<PutawayProcessor>();
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Putaway", receiptId))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                qlm.Lock();


                // The query runs after the lock is taken, so the task set is read while the
                // "Putaway" lock for this receipt is held.
                var taskDetails = _repo.GetByQuery<putaway_task_detail>(x => x.RECEIPT_ID == receiptId && x.PT_STATUS_SC == PutawayStatus.Processing);
                if (!taskDetails.Any())
                {
                    // With no Processing tasks, it returns before ProhibitCommit and without
                    // committing. Disposing the lock is left to the using block.
                    return;
                }
                UnitOfWorkWrap.ProhibitCommit();
                processor.SetNewUnitofWork(UnitOfWorkWrap);
                processor.SetProcessData(receiptId, false);
                // All task details go to PutawayConfirm in one call. Their outcome is saved only
                // by the Commit that follows.
                processor.PutawayConfirm(taskDetails);
                this.Commit();
            }
        }

        #endregion

        #region 按单上架

        /// <summary>
        /// 按单批量确认
        /// </summary>
        /// <param name="toInvKey">库存信息,此参数有值时，有且仅有一条上架明细</param>
        /// <param name="options"></param>
        /// <param name="receiptIds"></param>
        public void ConfirmPutaway(List<string> receiptIds, InvKeyDTO toInvKey = null, ReceiptOptions options = null)
        {
            // ConfirmProcessor is resolved here; its settings from SetActualLoc, SetOptions and
            // DisabledAutoCommit stay on it for every receipt group in the loop.
            var processor = Unity.Resolve<ConfirmProcessor>();
            var cacheLotData = Unity.Resolve<CacheLotData>();
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Putaway"))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                // One lock manager is re-initialised per receipt id and locked each time, so all
                // receipts are locked before any work begins.
                foreach (var id in receiptIds)
                {
                    qlm.Init(id);
                    qlm.Lock();
                }
                UnitOfWorkWrap.ProhibitCommit();
                // A location given in toInvKey is converted to its stored form with
                // CoventLoc2DbValue before use. It overrides the actual location for every task
                // processed below, which is why the doc comment limits this case to a single
                // putaway detail.
                if (toInvKey != null && !string.IsNullOrEmpty(toInvKey.LOC))
                {
                    toInvKey.LOC = CommonMethod.CoventLoc2DbValue(toInvKey.LOC, Unity);
                    processor.SetActualLoc(toInvKey.LOC);
                }
                processor.SetOptions(options);
                processor.DisabledAutoCommit();
                // generateTaskProcess must have been set with the task overload of
                // SetGenerateProcess before this call.
                var taskdetails = generateTaskProcess.GetProcessData();
                //缓存批次属性，避免循环查询
                cacheLotData.IncludeInvLot();
                // The distinct LOT values of all tasks are loaded once, so the per-receipt
                // processing can read lot data from the cache.
                cacheLotData.Init(taskdetails.Select(s => s.Key.LOT).Distinct().ToList());
                // Each receipt group replaces the processor's data before Exceute runs for that
                // receipt. Tasks of different receipts are never processed in the same call.
                foreach (var orderGroup in taskdetails.GroupBy(n => n.Key.RECEIPT_ID))
                {
                    var receiptId = orderGroup.Key;
                    processor.SetProcessData(orderGroup.ToDictionary(n => n.Key, n => n.Value));
                    processor.Exceute(receiptId);
                }
                // The additional step sees the task details of all receipts together, after every
                // group has been processed.
                additionalProcess?.Exceute(taskdetails.Keys.ToList());
                this.Commit(SendEventMessage);
            }
        }

        #endregion

        #region 按托盘上架

        /// <summary>
        /// Returns the result of GetPutawaydetail. When that result is null, nothing is created or
        /// committed and null is returned.
        /// </summary>
        public PutawayQueryResult CreatePutawayTaskByLpn(string lpnId, string skuId = null, List<string> receiptIds = null)
        {
            try
            {
                // The lock key is "GeneralPutawayTask" plus the LPN id, with RetryOneTimes passed
                // as the lock condition.
                using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("GeneralPutawayTask", lpnId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                    qlm.Lock();
                    // Asks BaseInfoService for the pallet's putaway location, with
                    // IsSameSkuLpnToSameLoc set, optionally narrowed by SKU and by receipts.
                    var result = Unity.Resolve<BaseInfoService>().GetPutawaydetail(new PutawayInfo { LPN_Id = lpnId, SKU_Id = skuId, IsSameSkuLpnToSameLoc = true, ReceiptIds = receiptIds });
                    if (result != null)
                    {
                        if (result.EXEC_RESULT != YesOrNo.Y)
                        {
                            // A result whose EXEC_RESULT is not Y is turned into an exception
                            // carrying its ERROR_MSG. The outer catch logs it and rethrows it.
                            throw new BusinessException(result.ERROR_MSG);
                        }

                        // Only New and Processing details on this LPN are selected. The filter is
                        // then narrowed by SKU when one is given and by receipt ids when a list is
                        // given; an empty list matches no detail.
                        Expression<Func<putaway_detail, bool>> filter = p => p.LPN_ID == lpnId && (p.PT_STATUS_SC == PutawayStatus.New || p.PT_STATUS_SC == PutawayStatus.Processing);
                        if (!string.IsNullOrEmpty(skuId))
                        {
                            filter = LinqExtensions.And<putaway_detail>(filter, x => x.SKU_ID == skuId);
                        }
                        if (receiptIds != null)
                        {
                            filter = LinqExtensions.And<putaway_detail>(filter, x => receiptIds.Contains(x.RECEIPT_ID));
                        }
                        var details = _repo.GetQueryableByQuery<putaway_detail>(filter, false).ToList();


                        List<putaway_task_detail> taskDetails = new List<putaway_task_detail>();
                        //生成上架任务
                        var processor = Unity.Resolve<PutawayProcessor>();
                        // Details are grouped by receipt so the processor's data is switched once
                        // per receipt and not once per detail.
                        foreach (var group in details.GroupBy(x => x.RECEIPT_ID).ToList())
                        {
                            processor.SetProcessData(group.Key);
                            foreach (var detail in group)
                            {
                                // A New detail has its PUTAWAY_QTY set to 0 before its task is
                                // created. A Processing detail keeps its current quantity.
                                if (detail.PT_STATUS_SC == PutawayStatus.New)
                                {
                                    detail.PUTAWAY_QTY = 0;
                                }
                                // Every task on the pallet goes to the single location returned in
                                // result.LOC.
                                taskDetails.AddRange(processor.CreateTask(detail, result.LOC));
                            }
                        }
                        additionalProcess?.Exceute(taskDetails);
                        this.Commit();
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                // The lock is disposed before this catch runs, because the using block sits inside
                // the try. The exception is logged with the LPN id and rethrown unchanged.
                LogExExt.LogFullException("托盘" + lpnId + "生成上架任务失败:", ex);
                throw;
            }
        }

        public void ConfirmPutawayByLpn(string lpnId, string loc, decimal qty, string skuId = null, string toLpnId = null, List<string> receiptIds = null)
        {
            try
            {
                // The lock key is "Putaway" plus the LPN id, with RetryOneTimes; it is separate
                // from the key used for creating LPN tasks.
                using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Putaway", lpnId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                    qlm.Lock();

                    // PutawayProcessService is configured in order: option, then parameters, then
                    // PutawayConfirm. PutawayTaskDetails is read only after the confirm has run.
                    // IsSplit is set to true, and ToLpnId carries the target pallet, which may be
                    // null.
                    var processService = Unity.Resolve<PutawayProcessService>();
                    //参数option设置部分
                    processService.SetOption(new PutawayOption { IsSplit = true, ToLpnId = toLpnId });
                    //特殊数据传参
                    processService.SetParam(new PutawayDetailQueryDTO { LPN_ID = lpnId, SKU_ID = skuId, PUTAWAY_QTY = qty }, skuLot: null, suggestLoc: null, receiptIds: receiptIds, toLoc: loc);
                    //调用处理方式
                    processService.PutawayConfirm();
                    // The additional step receives the task details the process service touched
                    // during the confirm.
                    additionalProcess?.Exceute(processService.PutawayTaskDetails);
                    this.Commit();
                }
            }
            catch (Exception ex)
            {
                LogExExt.LogFullException("托盘" + lpnId + "生成上架任务失败:", ex);
                throw;
            }
        }
        #endregion

        private void ReloadPutawayDetails()
        {
            var repo = Unity.Resolve<CrudRepository<putaway_detail>>();
            repo.ReloadAll();
        }

        #region 上架任务生成 (强制, 无需确认, 相同LPN一个库位)

        /// <summary>
        /// 上架任务生成 (强制, 无需确认, 相同LPN一个库位)
        /// <para>入库上架Job调用</para>
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        public List<SyncResult> AutoPutawayNew(string receiptId)
        {
            // A config value of exactly "true2" routes to AutoPutawayNewV2. Any other value,
            // including null, continues with the logic below.
            if (CommonMethod.GetOrderQueueProcessingValue(OrderQueueProcessingFunction.Putaway_AutoPutawayNew, Unity) == "true2")
            {
                return AutoPutawayNewV2(receiptId);
            }
            // Produces one SyncResult per New detail of the receipt. The first failure does not
            // stop the loop.
            List<SyncResult> syncResults = new List<SyncResult>();

            var processor = Unity.Resolve<PutawayProcessor>();
            var receiptRelatedData = Unity.Resolve<CacheReceiptRelatedData>();
            var ownerInfo = Unity.Resolve<CacheOwnerInfo>();
            var inboundFunction = Unity.Resolve<InboundFunction>();

            // The pre-event message is sent before the receipt lock is taken, so it goes out even
            // if locking fails.
            PutAwayTaskCreatePreSendMessage(receiptId);
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("GeneralPutawayTask", receiptId))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                qlm.Lock();

                // The receipt cache is filled and registered for this single receipt. GetOrder
                // then returns the receipt whose OWNER_ID is used for the SKU caches.
                receiptRelatedData.Fill(new List<string> { receiptId });
                receiptRelatedData.Register(receiptId, null, null, null);
                var receipt = receiptRelatedData.GetOrder();

                List<putaway_detail> details = _repo.GetByQuery<putaway_detail>(x => x.RECEIPT_ID == receiptId && x.PT_STATUS_SC == PutawayStatus.New);
                var skus = details.Select(x => x.SKU_ID).Distinct().ToArray();
                // SKU data and SKU rules for every distinct SKU are cached for the owner before
                // the loop, so they are loaded once and not once per detail.
                ownerInfo.AddSkus(receipt.OWNER_ID, skus);
                ownerInfo.AddSkuRules(receipt.OWNER_ID, skus);
                foreach (var detail in details)
                {
                    try
                    {
                        // This inner lock has no receipt id. Its key is "SuggestPutawayLoc" plus
                        // the warehouse, so location suggestion here shares one key with every
                        // other suggestion in that warehouse. It retries three times and has its
                        // expire time set explicitly.
                        using (var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SuggestPutawayLoc", lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
                        {
                            qlock.SetExpireTime(600000);
                            qlock.SetWhId(CommonMethod.GetWhGid(Unity));
                            qlock.Lock();

                            // Process data is set again for the receipt on every iteration, before
                            // the suggestion for the detail is requested.
                            processor.SetProcessData(receiptId);

                            // Requests one location, with a batch count of 500, and keeps the same
                            // LPN in the same location. An empty first LocIds entry fails only
                            // this detail.
                            var suggestData = processor.GetSuggestLocs(detail, new SuggestLocOptions { SuggestLocQty = 1, SuggestLocBatchCount = 500, IsSameLpnToSameLoc = true });
                            var suggestLocs = suggestData.LocIds.FirstOrDefault();
                            if (string.IsNullOrEmpty(suggestLocs))
                            {
                                throw new BusinessException(string.Format("上架明细：{0}获取建议货位为空", detail.LINE_ID));
                            }

                            // The putaway rule that produced the suggestion decides whether device
                            // tasks are generated.
                            var taskDetails = processor.CreateTask(detail, suggestLocs, suggestData.RuleDetail.IS_GENERATE_DEVICE_TASK == YesOrNo.Y);
                            // Every created task is stamped with the rule id and rule line that
                            // gave its location.
                            taskDetails.ForEach(f =>
                            {
                                f.PUTAWAY_RULE_ID = suggestData.RuleDetail.PUTAWAY_RULE_ID;
                                f.PUTAWAY_RULE_LINE_ID = suggestData.RuleDetail.LINE_ID;
                            });
                            //生成调整单，增加库存并复制冲销、白冲链条
                            inboundFunction.PutawayConfirmUpdateQcReverse(Unity, UnitOfWorkWrap.UnitOfWork, taskDetails, null, UnitOfWorkWrap);
                            // Commits through UnitOfWorkWrap directly, inside the suggest lock.
                            // The next detail's suggestion therefore runs only after this detail's
                            // task and stock changes have been saved.
                            UnitOfWorkWrap.Commit();
                            syncResults.Add(new SyncResult { IS_OK = YesOrNo.Y });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reset drops the failed detail's unsaved changes. The error is logged
                        // under the receipt id, and the N result carries only the exception
                        // message.
                        UnitOfWorkWrap.Reset();
                        LogEx.LogError(C.R("AutoPutawayNew:" + receiptId), ex);
                        syncResults.Add(new SyncResult { IS_OK = YesOrNo.N, ERROR_MSG = ex.Message });
                    }
                }
                // After the loop, the receipt model is refreshed through AutoFillModelData with
                // true. A final commit then saves it and queues the event log on a background
                // task.
                CommonMethod.AutoFillModelData(receipt, Unity, true);
                this.Commit(() =>
                {
                    TaskContextWithWh taskUnity = new TaskContextWithWh(Unity);//使用带有仓库编号的线程拷贝上下文环境
                    TaskContextExtensions.RunAsync(taskUnity, taskUnity =>
                    {
                        var messageTool = taskUnity.Resolve<MessageTool>();
                        messageTool.SendEventLog(taskUnity, null);
                    });
                });
            }
            return syncResults;
        }


        /// <summary>
        /// 上架任务生成 (强制, 无需确认, 相同LPN一个库位)--极限等待版本
        /// <para>入库上架Job调用</para>
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        public List<SyncResult> AutoPutawayNewV2(string receiptId)
        {
            // Switches the unit of work to new tracking before anything is loaded. Entities are
            // then attached explicitly through TrackingOrder and Trackings inside the loop.
            UnitOfWorkWrap.UsingNewTracking();

            List<SyncResult> syncResults = new List<SyncResult>();

            var processor = Unity.Resolve<PutawayProcessor>();
            var receiptRelatedData = Unity.Resolve<CacheReceiptRelatedData>();
            var ownerInfo = Unity.Resolve<CacheOwnerInfo>();
            var inboundFunction = Unity.Resolve<InboundFunction>();

            PutAwayTaskCreatePreSendMessage(receiptId);
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("GeneralPutawayTask", receiptId))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                qlm.Lock();

                receiptRelatedData.Fill(new List<string> { receiptId });
                receiptRelatedData.Register(receiptId, null, null, null);
                var receipt = receiptRelatedData.GetOrder();

                List<putaway_detail> details = _repo.GetByQuery<putaway_detail>(x => x.RECEIPT_ID == receiptId && x.PT_STATUS_SC == PutawayStatus.New);
                var skus = details.Select(x => x.SKU_ID).Distinct().ToArray();
                // Unlike AutoPutawayNew, the owner itself is also cached before its SKUs and SKU
                // rules.
                ownerInfo.AddOwners(new string[] { receipt.OWNER_ID });
                ownerInfo.AddSkus(receipt.OWNER_ID, skus);
                ownerInfo.AddSkuRules(receipt.OWNER_ID, skus);

                // Detached committing is switched on only for more than 50 details. For example,
                // 51 details give true and 50 give false.
                Boolean isAsyncBatchCommit = details.Count > 50;
                UnitOfWorkWrap.SetDetachedCommitted(isAsyncBatchCommit);
                // InboundFunction is given the same receipt cache, so the stock and QC-reverse
                // step reads the order data that this loop attaches.
                inboundFunction.SetRelateData(receiptRelatedData);
                //循环 上架建议、上架明细、上架任务
                foreach (var detail in details)
                {
                    try
                    {
                        using (var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SuggestPutawayLoc", lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
                        {
                            qlock.SetExpireTime(600000);
                            qlock.SetWhId(CommonMethod.GetWhGid(Unity));
                            qlock.Lock();

                            // ProhibitCommit is applied again on every iteration, since the
                            // previous iteration's Commit or Reset has run in between.
                            UnitOfWorkWrap.ProhibitCommit();

                            TrackingOrder(receiptRelatedData); // 绑定上下文到当前的unitOfwork上
                            // The current detail is attached to the unit of work next to the order
                            // entities, so the changes CreateTask makes to it are saved by this
                            // iteration's Commit.
                            UnitOfWorkWrap.Trackings<putaway_detail>(new List<putaway_detail> { detail });

                            processor.SetProcessData(receiptId);

                            // Same options as AutoPutawayNew, with IsNotCheckReceiptDetail added.
                            var suggestData = processor.GetSuggestLocs(detail, new SuggestLocOptions { SuggestLocQty = 1, SuggestLocBatchCount = 500, IsSameLpnToSameLoc = true, IsNotCheckReceiptDetail = true });
                            var suggestLocs = suggestData.LocIds.FirstOrDefault();
                            if (string.IsNullOrEmpty(suggestLocs))
                            {
                                throw new BusinessException(string.Format("上架明细：{0}获取建议货位为空", detail.LINE_ID));
                            }

                            //生成上架任务
                            var taskDetails = processor.CreateTask(detail, suggestLocs, suggestData.RuleDetail.IS_GENERATE_DEVICE_TASK == YesOrNo.Y);
                            taskDetails.ForEach(f =>
                            {
                                f.PUTAWAY_RULE_ID = suggestData.RuleDetail.PUTAWAY_RULE_ID;
                                f.PUTAWAY_RULE_LINE_ID = suggestData.RuleDetail.LINE_ID;
                            });
                            //生成调整单，增加库存并复制冲销、白冲链条
                            inboundFunction.PutawayConfirmUpdateQcReverse(Unity, UnitOfWorkWrap.UnitOfWork, taskDetails, null, UnitOfWorkWrap);
                            // Commits through the service's own Commit, once per detail and inside
                            // the suggest lock.
                            this.Commit();
                            syncResults.Add(new SyncResult { IS_OK = YesOrNo.Y });
                        }
                    }
                    catch (Exception ex)
                    {
                        UnitOfWorkWrap.Reset();
                        // V2 also resets the receipt cache after a failure. The next iteration
                        // attaches the order entities again through TrackingOrder.
                        receiptRelatedData.Reset();
                        LogEx.LogError(C.R("AutoPutawayNew:" + receiptId), ex);
                        syncResults.Add(new SyncResult { IS_OK = YesOrNo.N, ERROR_MSG = ex.Message });
                    }
                }
                // After the loop, the receipt model is refreshed and the last commit queues the
                // event log on a background task.
                CommonMethod.AutoFillModelData(receipt, Unity, true);
                this.Commit(() =>
                {
                    TaskContextWithWh taskUnity = new TaskContextWithWh(Unity);//使用带有仓库编号的线程拷贝上下文环境
                    TaskContextExtensions.RunAsync(taskUnity, taskUnity =>
                    {
                        var messageTool = taskUnity.Resolve<MessageTool>();
                        messageTool.SendEventLog(taskUnity, null);
                    });
                });
            }

            return syncResults;
        }


        /// <summary>
        /// Attaches the cached receipt, its receipt_process row and every receipt_process_list row
        /// to UnitOfWorkWrap. AutoPutawayNewV2 calls it on each iteration after ProhibitCommit.
        /// </summary>
        private void TrackingOrder(CacheReceiptRelatedData receiptRelatedData)
        {
            UnitOfWorkWrap.Tracking<receipt>(receiptRelatedData.GetOrder());
            UnitOfWorkWrap.Tracking<receipt_process>(receiptRelatedData.GetOrderProcess());
            UnitOfWorkWrap.Trackings<receipt_process_list>(receiptRelatedData.GetAllProcess());
        }





        /// <summary>
        /// Registers the pre-event code for putaway task creation, then sends a begin event. Its
        /// payload holds the warehouse id, the receipt id and the optional line ids, which are null
        /// when not given. The receipt id is also passed as the second argument.
        /// </summary>
        public void PutAwayTaskCreatePreSendMessage(string receiptId, string lineids = null)
        {
            var whConfig = Unity.Resolve<WHConfigQueryDTO>();
            var messageTool = Unity.Resolve<MessageTool>();
            messageTool.RegisterStandardPreEventCode(StandardPreEventCode.IN_PRE_CREATE_PUTAWAY_TASK);
            messageTool.SendPreStandardBeginEventLog(new { WH_ID = whConfig.WH_ID, RECEIPT_ID = receiptId, LINE_ID = lineids }, receiptId, 30);
        }

        #endregion




        #region 上架任务生成&上架任务批量确认 (强制, 无需确认, )

        /// <summary>
        /// 上架任务批量生成-(强制, 无需确认, )
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        public List<SyncResult> AutoPutawayAsPossible(string receiptId, List<decimal> lineIds = null)
        {
            // The line selection, the grouping and the loop itself are left to
            // ReceiptProcessAsPossible. This method only supplies the lambdas and the processor.
            var service = Unity.Resolve<ReceiptAppService>();
            var repo = Unity.Resolve<CrudRepositoryBase>();
            // This is the OrderProcessor.Putaway.PutawayProcessor, not the
            // Common.Processor.PutawayProcessor that the file alias names.
            var processor = Unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.Putaway.PutawayProcessor>();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();
            // The receipt cache is filled before the lambdas are built. getDetailFunc reads
            // putaway details from this cache, not from the database.
            relatedData.Fill(new List<string> { receiptId });
            relatedData.Register(receiptId, null, null, null);
            var receipt = relatedData.GetOrder();
            // Selects the LINE_ID of every New putaway detail of the receipt. The caller's lineIds
            // are passed through to narrow the selection.
            Func<List<decimal>> getLineIdsFunc = () => service.GetProcessLineIds<putaway_detail, decimal, decimal>(n => (n.RECEIPT_ID == receiptId) && n.PT_STATUS_SC == PutawayStatus.New, q => q.LINE_ID, lineIds);
            // Groups the cached details for the selected lines by SKU_ID. Each group is one unit
            // of work for the handler below.
            Func<List<decimal>, IEnumerable<IGrouping<string, putaway_detail>>> getDetailFunc = (List<decimal> lineIds) => relatedData.GetPutawayDetails(lineIds).GroupBy(n => n.SKU_ID);
            Action<List<putaway_detail>> firstHandleSaveFactFunc = (List<putaway_detail> details) =>
            {
                // With no details, nothing is cached.
                if (!details.Any())
                {
                    return;
                }
                var skus = details.Select(n => n.SKU_ID).Distinct().ToArray();
                var ownerInfo = Unity.Resolve<CacheOwnerInfo>();
                // Caches SKU information for the SKU owner, falling back to the receipt owner when
                // SKU_OWNER_ID is null.
                ownerInfo.CacheOutboundSkuInfos(receipt.SKU_OWNER_ID ?? receipt.OWNER_ID, skus);
            };
            Func<List<putaway_detail>, decimal> handleSaveFactFunc = (List<putaway_detail> data) =>
            {
                // First() throws on an empty list, so each group passed in must hold at least one
                // detail. Its owner and SKU form the lock key for the whole group.
                var first = data.First();
                using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Putaway", first.SKU_OWNER_ID, skuId: first.SKU_ID, lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    // The lock is per owner and SKU, with RetryOneTimes, and has its expire time
                    // set explicitly.
                    qlm.SetExpireTime(3000);
                    qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                    qlm.Lock();
                    processor.DisabledAutoCommit();
                    processor.SetRelatedData(relatedData);
                    processor.SetProcessData(data);
                    processor.Exceute(relatedData.OrderId);
                    // Returns the group's total PUTAWAY_QTY, with null counted as 0. For example,
                    // quantities 5, null and 3 give 8.
                    return processor.Data.Sum(s => s.PUTAWAY_QTY.GetValueOrDefault());
                }
            };
            // The last argument is true only when no lineIds were given, that is, when the whole
            // receipt is processed.
            return service.ReceiptProcessAsPossible<putaway_detail, decimal>(receiptId, "批量上架", getLineIdsFunc, getDetailFunc, firstHandleSaveFactFunc, handleSaveFactFunc, processor, lineIds == null);

        }

        /// <summary>
        /// 上架任务批量确认-(强制, 无需确认, )
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        public List<SyncResult> AutoConfirmAsPossible(string receiptId, List<decimal> lineIds = null)
        {
            var service = Unity.Resolve<ReceiptAppService>();
            var repo = Unity.Resolve<CrudRepositoryBase>();
            var processor = Unity.Resolve<ConfirmProcessor>();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();
            var ownerInfo = Unity.Resolve<CacheOwnerInfo>();
            var invTransferAppservice = Unity.Resolve<InvTransferAppService>();
            var inboundFunction = Unity.Resolve<InboundFunction>();
            relatedData.Fill(new List<string> { receiptId });
            relatedData.Register(receiptId, null, null, null);
            var receipt = relatedData.GetOrder();

            // Selects the PT_LINE_ID of every task detail that is still Processing, optionally
            // narrowed by lineIds.
            Func<List<decimal>> getLineIdsFunc = () => service.GetProcessLineIds<putaway_task_detail, decimal, decimal>(n => (n.RECEIPT_ID == receiptId) && n.PT_STATUS_SC == PutawayStatus.Processing, q => q.PT_LINE_ID, lineIds);
            Func<List<decimal>, IEnumerable<IGrouping<string, putaway_task_detail>>> getDetailFunc = (List<decimal> lineIds) => relatedData.GetPutawayTaskDetails(lineIds).GroupBy(n => n.SKU_ID);
            Action<List<putaway_task_detail>> firstHandleSaveFactFunc = (List<putaway_task_detail> details) =>
            {
                if (!details.Any())
                {
                    return;
                }
                var skus = details.Select(n => n.SKU_ID).Distinct().ToArray();
                // Warms the same owner SKU cache that the handler passes to the processor through
                // SetOwnerData.
                ownerInfo.CacheOutboundSkuInfos(receipt.SKU_OWNER_ID ?? receipt.OWNER_ID, skus);
            };
            Func<List<putaway_task_detail>, decimal> handleSaveFactFunc = (List<putaway_task_detail> data) =>
            {
                var first = data.First();
                // The lock is keyed by the first task's SKU owner and SKU, so every group in this
                // receipt takes its own lock.
                using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Putaway", first.SKU_OWNER_ID, skuId: first.SKU_ID, lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    qlm.SetExpireTime(3000);
                    qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                    qlm.Lock();
                    processor.SetRelatedData(relatedData);
                    processor.SetOwnerData(ownerInfo);
                    processor.DisabledAutoCommit();
                    processor.SetProcessData(data);
                    // SetIsUpdateOrder(false) and NotIgnorePutawayDetail are applied on each call,
                    // because one processor instance is reused for every group.
                    processor.SetIsUpdateOrder(false);
                    processor.NotIgnorePutawayDetail();
                    processor.Exceute(relatedData.OrderId);
                    // Runs after Exceute, so the inventory transfer and the QC-reverse adjustment
                    // both work on the task details the processor has just confirmed.
                    invTransferAppservice.CreatInvTrasferByPutawayTaskOneKeyConfirm(relatedData.OrderId, processor.Data, false);
                    //生成调整单，增加库存并复制冲销、白冲链条
                    inboundFunction.PutawayConfirmUpdateQcReverse(Unity, UnitOfWorkWrap.UnitOfWork, processor.Data, null, UnitOfWorkWrap);
                    // Returns the confirmed quantity of the group, with null PUTAWAY_QTY counted
                    // as 0.
                    return processor.Data.Sum(s => s.PUTAWAY_QTY.GetValueOrDefault());
                }
            };
            return service.ReceiptProcessAsPossible<putaway_task_detail, decimal>(receiptId, "批量上架确认", getLineIdsFunc, getDetailFunc, firstHandleSaveFactFunc, handleSaveFactFunc, processor, lineIds == null);
        }

        /// <summary>
        /// 取消上架确认
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        public List<SyncResult> AutoCancelConfirmAsPossible(string receiptId, List<decimal> lineIds = null)
        {
            var service = Unity.Resolve<ReceiptAppService>();
            var repo = Unity.Resolve<CrudRepositoryBase>();
            var processor = Unity.Resolve<ConfirmProcessor>();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();
            var ownerInfo = Unity.Resolve<CacheOwnerInfo>();
            relatedData.Fill(new List<string> { receiptId });
            relatedData.Register(receiptId, null, null, null);
            var receipt = relatedData.GetOrder();
            // Only Complete task details are selected, since this flow reverses confirmations that
            // have already been made.
            Func<List<decimal>> getLineIdsFunc = () => service.GetProcessLineIds<putaway_task_detail, decimal, decimal>(n => (n.RECEIPT_ID == receiptId) && n.PT_STATUS_SC == PutawayStatus.Complete, q => q.PT_LINE_ID, lineIds);
            Func<List<decimal>, IEnumerable<IGrouping<string, putaway_task_detail>>> getDetailFunc = (List<decimal> lineIds) => relatedData.GetPutawayTaskDetails(lineIds).GroupBy(n => n.SKU_ID);
            Action<List<putaway_task_detail>> firstHandleSaveFactFunc = (List<putaway_task_detail> details) =>
            {
                if (!details.Any())
                {
                    return;
                }
                var skus = details.Select(n => n.SKU_ID).Distinct().ToArray();
                ownerInfo.CacheOutboundSkuInfos(receipt.SKU_OWNER_ID ?? receipt.OWNER_ID, skus);
            };
            Func<List<putaway_task_detail>, decimal> handleSaveFactFunc = (List<putaway_task_detail> data) =>
            {
                // As in the other AsPossible handlers, the first task's owner and SKU key the
                // lock, and an empty group would throw here.
                var first = data.First();
                using (FunctionStatusProxyService.QuantumLockManagerProxy qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Putaway", first.SKU_OWNER_ID, skuId: first.SKU_ID, lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    qlm.SetExpireTime(3000);
                    qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                    qlm.Lock();
                    processor.SetRelatedData(relatedData);
                    processor.SetOwnerData(ownerInfo);
                    processor.DisabledAutoCommit();
                    processor.SetProcessData(data);
                    processor.SetIsUpdateOrder(false);
                    processor.NotIgnorePutawayDetail();
                    // Cancel is used in place of Exceute. It runs on the same processor settings
                    // as the confirm flow: no order update, putaway details not ignored.
                    processor.Cancel(relatedData.OrderId);
                    // The returned total is the PUTAWAY_QTY of the cancelled task details, with
                    // null counted as 0.
                    return processor.Data.Sum(s => s.PUTAWAY_QTY.GetValueOrDefault());
                }
            };
            return service.ReceiptProcessAsPossible<putaway_task_detail, decimal>(receiptId, "取消上架确认", getLineIdsFunc, getDetailFunc, firstHandleSaveFactFunc, handleSaveFactFunc, processor, lineIds == null);
        }

        /// <summary>
        /// 取消上架
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        public List<SyncResult> AutoCancelPutawayAsPossible(string receiptId, List<decimal> lineIds = null, List<string> ptGuids = null)
        {
            var service = Unity.Resolve<ReceiptAppService>();
            var repo = Unity.Resolve<CrudRepositoryBase>();
            var processor = Unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.Putaway.PutawayProcessor>();
            var taskControlService = Unity.Resolve<TaskControlService>();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();
            var ownerInfo = Unity.Resolve<CacheOwnerInfo>();
            relatedData.Fill(new List<string> { receiptId });
            relatedData.Register(receiptId, null, null, null);
            var receipt = relatedData.GetOrder();
            // lineIds take precedence over ptGuids. Either list is applied as an In condition in
            // the QueryModel, and null is passed for the plain lineIds argument.
            Func<List<decimal>> getLineIdsFunc = () =>
            {
                QueryModel queryModel = new QueryModel();
                if (lineIds != null)
                {
                    queryModel.Items.Add(new ConditionItem { Field = nameof(putaway_task_detail.PT_LINE_ID), Method = QueryMethod.In, Value = lineIds.ToArray() });
                }
                else if (ptGuids != null)
                {
                    queryModel.Items.Add(new ConditionItem { Field = nameof(putaway_task_detail.GUID), Method = QueryMethod.In, Value = ptGuids.ToArray() });
                }
                // Only Processing task details of the receipt are candidates, whichever filter was
                // added.
                return service.GetProcessLineIds<putaway_task_detail, decimal, decimal>(n => (n.RECEIPT_ID == receiptId) && n.PT_STATUS_SC == PutawayStatus.Processing, q => q.PT_LINE_ID, null, queryModel);
            };
            Func<List<decimal>, IEnumerable<IGrouping<string, putaway_task_detail>>> getDetailFunc = (List<decimal> lineIds) => relatedData.GetPutawayTaskDetails(lineIds).GroupBy(n => n.SKU_ID);
            Action<List<putaway_task_detail>> firstHandleSaveFactFunc = (List<putaway_task_detail> details) =>
            {
                if (!details.Any())
                {
                    return;
                }
                var skus = details.Select(n => n.SKU_ID).Distinct().ToArray();
                ownerInfo.CacheOutboundSkuInfos(receipt.SKU_OWNER_ID ?? receipt.OWNER_ID, skus);
            };
            Func<List<putaway_task_detail>, decimal> handleSaveFactFunc = (List<putaway_task_detail> data) =>
            {
                var first = data.First();
                using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Putaway", first.SKU_OWNER_ID, skuId: first.SKU_ID, lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    qlm.SetExpireTime(3000);
                    qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                    qlm.Lock();
                    processor.SetRelatedData(relatedData);
                    processor.SetOwnerData(ownerInfo);
                    processor.DisabledAutoCommit();
                    // SetCancelProcessData is used here in place of SetProcessData.
                    processor.SetCancelProcessData(data);
                    processor.SetIsUpdateOrder(false);
                    processor.Cancel(relatedData.OrderId);
                    // Runs after the putaway cancel, so the device task data is cancelled for the
                    // same task details in the same unit of work.
                    taskControlService.CancelTaskData(processor.Data.ToArray(), false, true); // 取消设备任务数据
                    return processor.Data.Sum(s => s.PUTAWAY_QTY.GetValueOrDefault());
                }
            };
            // The last flag is true whenever lineIds is null, which includes the case where only
            // ptGuids narrowed the selection.
            return service.ReceiptProcessAsPossible<putaway_task_detail, decimal>(receiptId, "取消上架", getLineIdsFunc, getDetailFunc, firstHandleSaveFactFunc, handleSaveFactFunc, processor, lineIds == null);
        }
        #endregion


        /// <summary>
        /// Rewires this instance's strategies for one LPN: a generate process, a composite
        /// pre-process and the default grouping. It then creates tasks with IsSuggestedPrioriry
        /// set. The assigned fields remain on the instance after the call.
        /// </summary>
        public void CreatePutawayTaskByLpn(string lpnId)
        {
            var generateProcess = Unity.Resolve<GenerateLpnPutawayDetailProcess>();
            generateProcess.Init(lpnId);

            var suggestEmptyProcess = Unity.Resolve<SuggestEmptyPreProcess>();
            var sameToSameProcess = Unity.Resolve<SuggestSameLocByLpnPreProcess>();//是否相同货位
            var composeProcess = Unity.Resolve<PutawayTaskPreProcessFactory>();
            sameToSameProcess.Init(lpnId);
            // The composite is built from the empty-location pre-process and the
            // same-location-by-LPN pre-process, the latter initialised with this LPN.
            SetPreProcess(composeProcess.Composite(suggestEmptyProcess, sameToSameProcess));
            SetGenerateProcess((IGeneratePutawayDetailProcess)generateProcess);
            SetGroupPutawayDetailSuggestLocProcess(Unity.Resolve<DefaultGroupPutawayDetailSuggestLocProcess>());
            var options = InitOptions();
            options.IsSuggestedPrioriry = true;
            CreatePutawayTasks(options);

        }

        /// <summary>
        /// Wires the strategies for a set of receipts, using only the empty-location pre-process,
        /// and creates tasks with the default options from InitOptions.
        /// </summary>
        public void CreatePutawayTask(List<string> receiptIds)
        {
            var generateProcess = Unity.Resolve<GenerateReceiptsPutawayDetailProcess>();
            generateProcess.Init(receiptIds);
            var suggestEmptyProcess = Unity.Resolve<SuggestEmptyPreProcess>();

            SetPreProcess(suggestEmptyProcess);
            SetGenerateProcess((IGeneratePutawayDetailProcess)generateProcess);
            SetGroupPutawayDetailSuggestLocProcess(Unity.Resolve<DefaultGroupPutawayDetailSuggestLocProcess>());
            CreatePutawayTasks();
        }



        /// <summary>
        /// Default suggestion options: one location per group, batch count 500, IsLockInvSuggested
        /// set, and the same LPN kept in the same location.
        /// </summary>
        private SuggestLocOptions InitOptions()
        {
            return new SuggestLocOptions
            {
                SuggestLocQty = 1,
                SuggestLocBatchCount = 500,
                IsLockInvSuggested = true,
                IsSameLpnToSameLoc = true,
            };
        }

        /// <summary>
        /// Wires a QueryModel-driven generate process and the first-empty pre-process. By default
        /// it only calculates suggestions, in first-only mode. With isOlnySuggestLoc false, it
        /// creates tasks instead.
        /// </summary>
        public Dictionary<putaway_detail, SuggectLocResponseDTO> PutawaySuggestLocs(QueryModel query, bool isOlnySuggestLoc = true)
        {
            var generateProcess = Unity.Resolve<GeneratePutawayDetailByQueryModelProcess>();
            generateProcess.Init(query);
            var suggestPreProcessSuggestFirst = Unity.Resolve<SuggestFirstEmptyPreProcess>();
            SetPreProcess(suggestPreProcessSuggestFirst);
            SetGenerateProcess((IGeneratePutawayDetailProcess)generateProcess);
            SetGroupPutawayDetailSuggestLocProcess(Unity.Resolve<DefaultGroupPutawayDetailSuggestLocProcess>());
            if (isOlnySuggestLoc)
            {
                return GetPutawaySuggestLocs(null, isSuggestFirst: true);
            }
            else
            {
                return CreatePutawayTasks();
            }
        }

        /// <summary>
        /// Returns the suggestions without creating tasks or committing. The "SuggestPutawayLoc"
        /// lock, with RetryOneTimes, is held for the calculation and the pre-process.
        /// </summary>
        public Dictionary<putaway_detail, SuggectLocResponseDTO> GetPutawaySuggestLocs(SuggestLocOptions options = null, bool isSuggestFirst = false)
        {
            var result = new Dictionary<putaway_detail, SuggectLocResponseDTO>();
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SuggestPutawayLoc", lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                qlm.Lock();
                var processes = Unity.Resolve<SCM.WMS7.Service.IService.IReceiptService>();

                var data = generateProcess.GetProcessData();
                // Throws a BusinessException when the generate process yields no details.
                CheckHasPutawayDetails(data);


                // One CalcSuggestLocIds call is made per group. Every detail in a group shares the
                // same SuggectLocResponseDTO instance.
                var groupDic = putawaySuggestLocProcess.Group(data);
                if (options == null)
                    options = InitOptions();
                foreach (var item in groupDic)
                {
                    var key = item.Key;
                    // In first-only mode, once one group has filled the result, every later group
                    // gets an empty DTO per detail. For example, groups A with 2 details and B
                    // with 3 give 2 calculated entries and 3 empty ones.
                    if (isSuggestFirst && result.Count > 0)
                    {
                        foreach (var detail in item.Value)
                        {
                            result.Add(detail, new SuggectLocResponseDTO());
                        }
                        continue;
                    }
                    var suggestData = processes.CalcSuggestLocIds(key, options);
                    foreach (var detail in item.Value)
                    {
                        // Dictionary.Add throws if the same putaway_detail appears in two groups.
                        result.Add(detail, suggestData);
                    }
                }

                // The pre-process runs over the complete result, after every group has been
                // handled.
                preProcess?.Exceute(result);
            }
            return result;
        }
        public Dictionary<putaway_detail, SuggectLocResponseDTO> CreatePutawayTasks(SuggestLocOptions options = null)
        {
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SuggestPutawayLoc", lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                qlm.Lock();
                // Collects every receipt touched by the suggestions, so each one can be locked
                // before tasks are created.
                var receiptIds = new HashSet<string>();
                var result = new Dictionary<putaway_detail, SuggectLocResponseDTO>();
                var processes = Unity.Resolve<SCM.WMS7.Service.IService.IReceiptService>();

                var data = generateProcess.GetProcessData();
                CheckHasPutawayDetails(data);


                var groupDic = putawaySuggestLocProcess.Group(data);
                if (options == null)
                    options = InitOptions();
                foreach (var item in groupDic)
                {
                    var key = item.Key;
                    var suggestData = processes.CalcSuggestLocIds(key, options);
                    foreach (var detail in item.Value)
                    {
                        result.Add(detail, suggestData);
                        receiptIds.Add(detail.RECEIPT_ID);
                    }
                }

                // The pre-process can adjust suggestions at this point; task creation below reads
                // the result only afterwards.
                preProcess?.Exceute(result);

                // The "GeneralPutawayTask" lock for each receipt is taken while the suggest lock
                // is still held. One manager is re-initialised and locked per receipt.
                using (var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("GeneralPutawayTask"))
                {
                    qlock.SetWhId(CommonMethod.GetWhGid(Unity));
                    foreach (var id in receiptIds)
                    {
                        qlock.Init(id);
                        qlock.Lock();
                    }
                    var details = new List<putaway_task_detail>();
                    var processor = Unity.Resolve<PutawayProcessor>();
                    foreach (var orderGroup in result.Keys.GroupBy(x => x.RECEIPT_ID).ToList())
                    {
                        // Process data is switched once per receipt group, before its details are
                        // turned into tasks.
                        processor.SetProcessData(orderGroup.Key);
                        foreach (var detail in orderGroup)
                        {

                            var suggestData = result[detail];
                            // Uses the first suggested location of the detail's entry, as left by
                            // the pre-process.
                            var suggestLocs = suggestData.LocIds.FirstOrDefault();
                            // The suggestion's rule decides whether device tasks are created for
                            // the detail.
                            details.AddRange(processor.CreateTask(detail, suggestLocs, suggestData.RuleDetail.IS_GENERATE_DEVICE_TASK == YesOrNo.Y));
                        }
                    }
                    additionalProcess?.Exceute(details);
                    // The new tasks, and any changes from the additional step, are saved in one
                    // commit for all receipts.
                    this.Commit(SendEventMessage);
                }

                // Returns the full detail-to-suggestion map, including the locations that were
                // used.
                return result;
            }
        }

        /// <summary>
        /// Guards both suggestion paths against an empty detail list with a BusinessException.
        /// </summary>
        private void CheckHasPutawayDetails(List<putaway_detail> data)
        {
            if (data.Count == 0)
            {
                throw new BusinessException("没有满足条件的上架明细");
            }
        }


        /// <summary>
        /// 上架任务一键确认
        /// </summary>
        /// <param name="receiptIds"></param>
        public void PutawayConfirm(List<string> receiptIds, ReceiptOptions options = null)
        {
            // Each receipt is locked under "Putaway" with RetyThreeTimes before any confirmation
            // runs.
            var processor = Unity.Resolve<ConfirmProcessor>();
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Putaway"))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var id in receiptIds)
                {
                    qlm.Init(id, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    qlm.Lock();
                }
                UnitOfWorkWrap.ProhibitCommit();
                processor.SetOptions(options);
                processor.DisabledAutoCommit();
                // SetIsProcessIgnoreStatus(true) is applied on top of the caller's options.
                processor.SetIsProcessIgnoreStatus(true);

                // generateTaskExtraProcess must already be set. Each of its values is the actual
                // location for its own task detail.
                var taskdetails = generateTaskExtraProcess.GetProcessData();

                foreach (var orderGroup in taskdetails.GroupBy(n => n.Key.RECEIPT_ID))
                {
                    var receiptId = orderGroup.Key;
                    foreach (var detail in orderGroup)
                    {
                        // Each task detail is confirmed on its own, with its own actual location.
                        // A single Exceute call therefore never mixes locations.
                        processor.SetProcessData(new List<putaway_task_detail> { detail.Key });
                        processor.SetActualLoc(detail.Value);
                        processor.Exceute(receiptId);
                    }
                }

                // The additional step receives every task detail from the map, after all
                // confirmations, and the result is committed once.
                additionalProcess?.Exceute(taskdetails.Keys.ToList());
                this.Commit(SendEventMessage);
            }
        }
        /// <summary>
        /// 取消上架任务，并一键上架确认
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="filter"></param>
        public void CancelPutawayTasksAndConfirm(string receiptId, QueryModel filter)
        {

            // Two processors act on the same task details. ConfirmProcessor cancels the
            // confirmation first, then the order putaway processor cancels the tasks.
            var processor = Unity.Resolve<ConfirmProcessor>();
            var processor2 = Unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.Putaway.PutawayProcessor>();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();

            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Putaway", receiptId))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                qlm.Lock();

                UnitOfWorkWrap.ProhibitCommit();

                // The receipt is registered in the cache without Fill, unlike in the AsPossible
                // methods. The task details are then read from the cache through the QueryModel
                // filter.
                relatedData.Register(receiptId, null, null, null);
                prePutawayProcess?.Exceute();
                // Auto-commit is switched off on both processors, so nothing is saved until the
                // Commit at the end.
                processor2.SetIsAutoCommit(false);
                processor.DisabledAutoCommit();
                List<putaway_task_detail> taskdetails = new List<putaway_task_detail>();

                var putawayDetails = relatedData.GetPutawayTaskDetails(filter);

                processor.SetRelatedData(relatedData);
                processor.SetProcessData(putawayDetails);
                processor.NotIgnorePutawayDetail();
                // The confirmation cancel runs before the task cancel, and both receive the same
                // list instance.
                processor.Cancel(receiptId);
                processor2.SetRelatedData(relatedData);
                processor2.SetCancelProcessData(putawayDetails);
                processor2.Cancel(receiptId);
                taskdetails.AddRange(putawayDetails);
                // The additional step sees the cancelled task details before the single commit.
                // The commit callback queues the event log on a background task.
                additionalProcess?.Exceute(taskdetails);
                this.Commit(() =>
                {
                    TaskContextWithWh taskUnity = new TaskContextWithWh(Unity);//使用带有仓库编号的线程拷贝上下文环境
                    TaskContextExtensions.RunAsync(taskUnity, taskUnity =>
                    {
                        var messageTool = taskUnity.Resolve<MessageTool>();
                        messageTool.SendEventLog(taskUnity, null);
                    });
                });
            }
        }

        public void CreatePutawayTasksAndConfirm(string receiptId, string putawayLoc, List<decimal> ptGuids)
        {
            // Creates tasks at one given location and then confirms them straight away, all within
            // one commit.
            var processor = Unity.Resolve<PutawayProcessor>();
            var processor2 = Unity.Resolve<ConfirmProcessor>();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Putaway", receiptId))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                qlm.Lock();

                UnitOfWorkWrap.ProhibitCommit();

                relatedData.Register(receiptId, null, null, null);

                // The optional pre-step runs before any task is created.
                prePutawayProcess?.Exceute();
                processor.SetIsAutoCommit(false);
                processor2.DisabledAutoCommit();
                List<putaway_task_detail> taskdetails = new List<putaway_task_detail>();

                // generatePutawayDetailExtraProcess must already be set. Each detail becomes tasks
                // at putawayLoc, with no device tasks, and its map value is passed as the fourth
                // CreateTask argument.
                var putawayDetails = generatePutawayDetailExtraProcess.GetProcessData();
                processor.SetProcessData(receiptId);
                foreach (var detail in putawayDetails)
                {
                    taskdetails.AddRange(processor.CreateTask(detail.Key, putawayLoc, false, detail.Value));
                }
                processor2.SetProcessData(taskdetails);
                // Confirms every task created above in one Exceute call for the receipt.
                processor2.Exceute(receiptId);
                // The additional step runs over the created and confirmed tasks. The commit then
                // saves both steps together and queues the event log.
                additionalProcess?.Exceute(taskdetails);
                this.Commit(() =>
                {
                    TaskContextWithWh taskUnity = new TaskContextWithWh(Unity);//使用带有仓库编号的线程拷贝上下文环境
                    TaskContextExtensions.RunAsync(taskUnity, taskUnity =>
                    {
                        var messageTool = taskUnity.Resolve<MessageTool>();
                        messageTool.SendEventLog(taskUnity, null);
                    });
                });
            }
        }
    }
}
