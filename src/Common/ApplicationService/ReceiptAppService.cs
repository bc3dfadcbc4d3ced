/*
 * Edits receipt headers in bulk and runs batched line processing on one receipt, both under the
 * same per-receipt distributed lock ("ReceiptProcessing" plus the receipt id).
 * EditReceiptAsPossible registers the owners, partners and receipt ids of the whole batch with the
 * caches first. It then locks, edits, updates and commits each receipt in turn, collecting
 * failures instead of stopping. ReceiptProcessAsPossible locks one receipt, gets its line ids from
 * a caller delegate and prepares the processor. It hands the lines to BatchProcessWholeOrder or
 * BatchProcess, then rewrites the header through UpdateReceipt when any quantity was processed.
 * Both paths share the injected unit of work and its wrapper, whose commit mode is switched around
 * each step, and several private helpers queue background work through TaskContextWithWh.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.Processor;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using SCM.Contract.WebWork;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.CacheSearch;
using SCM.WMS7.DTO.Dto;
using SCM.Contract.WMS7.IService.Params;
using FunctionStatusProxyService;
using QuantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy;

#endregion

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 收货单应用服务
    /// </summary>
    public partial class ReceiptAppService : IAppService
    {
        #region Constractor

        #region Private Fileds

        /// <summary>
        /// Container that resolves caches, processors and services for each call, and also supplies
        /// the warehouse id set on every lock.
        /// </summary>
        private IWmsWorkContext unity;
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork;
        /// <summary>
        /// Commit-control wrapper typed on the same context as unitOfWork; this class uses it for
        /// ProhibitCommit, detached-commit switching and batch updates.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        #endregion

        #region Public Property

        /// <summary>
        /// Exposed publicly because AppServiceCommon.Commit receives this instance and the UDF save
        /// callback reads UnitOfWork.DataContext.
        /// </summary>
        public Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> UnitOfWork
        {
            get { return unitOfWork; }
        }

        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get { return unitOfWorkWrap; }
        }

        #endregion

        #region 构造函数

        /// <summary>
        /// Stores the injected dependencies without checking them, so a null argument only fails
        /// when it is first used.
        /// </summary>
        public ReceiptAppService(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }
        #endregion

        #endregion

        #region API

        /// <summary>
        /// 获取收货单唯一键
        /// </summary>
        /// <param name="editDTOs">收货单编辑DTO</param>
        /// <returns></returns>
        private List<string> GetReceiptUniqueKeys(List<ReceiptEditDTO> editDTOs)
        {
            // Empty or null keys are skipped, so the result can be shorter than the input;
            // duplicate keys are kept.
            var keys = new List<string>();
            foreach (var editDTO in editDTOs)
            {
                var key = GetReceiptUniqueKey(editDTO);
                if (!string.IsNullOrEmpty(key))
                {
                    keys.Add(key);
                }
            }
            return keys;
        }

        private string GetError(string stepName)
        {
            // CreatePutawayTask and PutawayConfirm share one label; any other name, including
            // null, falls through to the default label.
            switch (stepName)
            {
                case"Arrival":
                    return "到货";
                case "Palletized":
                    return "码盘";
                case"Receiving":
                    return "收货";
                case"CreatePutawayTask":
                case "PutawayConfirm":
                    return "上架";
                default:
                    return "创建";

            }
        }

        public List<SyncResult> EditReceiptAsPossible(List<ReceiptEditDTO> editDTOs)
        {
            var result = new List<SyncResult>();
            // An empty batch returns an empty list; a null list throws here, because Count is read
            // directly.
            if( editDTOs.Count==0){
                return result;
            }
            var flag = false;
            CacheReceiptRelatedData relatedData = unity.Resolve<CacheReceiptRelatedData>();
            CacheOwnerInfo cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            CacheParterData cacheParterData = unity.Resolve<CacheParterData>();
            CacheSysSetting cacheSysSetting = unity.Resolve<CacheSysSetting>();
            InboundInfoService inboundInfoService = unity.Resolve<InboundInfoService>();
            // Distinct non-empty ids from all DTOs are registered before the per-receipt loop
            // starts, so the caches hold the whole batch's owners and partners.
            var owners = editDTOs.Where(n=> !string.IsNullOrEmpty(n.OWNER_ID)).Select(s=> s.OWNER_ID).Distinct().ToArray();
            cacheOwnerInfo.AddOwners(owners);
            var customers = editDTOs.Where(n => !string.IsNullOrEmpty(n.CUSTOMER_ID)).Select(r => r.CUSTOMER_ID).Distinct().ToArray();
            //获取供应商信息
            var vendors = editDTOs.Where(n => !string.IsNullOrEmpty(n.VENDOR_ID)).Select(r => r.VENDOR_ID).Distinct().ToArray();
            //承运人信息
            var carriers = editDTOs.Where(n => !string.IsNullOrEmpty(n.CARRIER_ID)).Select(r => r.CARRIER_ID).Distinct().ToArray();
            //运输方式信息
            var transports = editDTOs.Where(n => !string.IsNullOrEmpty(n.TRANSPORT_MODE_GID)).Select(r => r.TRANSPORT_MODE_GID).Distinct().ToArray();
            //注册相关客户验证
            cacheParterData.RegisterCustomer(customers);
            //注册相关供应商验证
            cacheParterData.RegisterVendor(vendors);
            //注册相关承运人验证
            cacheParterData.RegisterCarrier(carriers);
            //注册相关承运方式验证
            cacheParterData.RegisterTransport(transports);
            // Every receipt id is passed, empty ones included; the other nine arguments stay null.
            relatedData.Fill(editDTOs.Select(n=>n.RECEIPT_ID).ToList(),null,null,null,null,null,null,null,null,null);
            var receiptService = unity.Resolve<IReceiptProcessService>();
            var common = unity.Resolve<InboundCommonMethod>();
            var udfMethod = unity.Resolve<UdfMethod>();
            // One process service and one related-data cache serve the whole loop; Register and
            // Init switch them to the current receipt on each pass.
            receiptService.SetRelatedData(relatedData);
            // Receipts run in owner-id order, each inside its own try, so a failing receipt does
            // not stop the ones after it.
            foreach (var editDTO in editDTOs.OrderBy(n=>n.OWNER_ID))
            {
                try
                {
                    // Only header fields may be edited: a receipt carrying detail, equipment,
                    // serial or appointment lines is rejected. Unlike the other three lists,
                    // ReceiptDetailList must be non-null; a null list throws and is reported
                    // through the catch.
                    if (editDTO.ReceiptDetailList.Count > 0)
                    {
                        throw new BusinessException(string.Format(C.R("ReceiptAppService_Check1"), editDTO.RECEIPT_ID));
                    }
                    if (editDTO.EquipmentDetailList != null && editDTO.EquipmentDetailList.Count > 0)
                    {
                        throw new BusinessException(string.Format(C.R("ReceiptAppService_Check2"), editDTO.RECEIPT_ID));
                    }
                    if (editDTO.SerialDetailList != null && editDTO.SerialDetailList.Count > 0)
                    {
                        throw new BusinessException(string.Format(C.R("ReceiptAppService_Check3"), editDTO.RECEIPT_ID));
                    }
                    if (editDTO.ReceiptAppointmentDetailList != null && editDTO.ReceiptAppointmentDetailList.Count > 0)
                    {
                        throw new BusinessException(string.Format(C.R("ReceiptAppService_Check4"), editDTO.RECEIPT_ID));
                    }
                    // This lock key is the one ReceiptProcessAsPossible takes, so editing and
                    // batch processing of one receipt cannot overlap.
                    using (QuantumLockManagerProxy lockManager = QuantumLockManagerProxy.GetQuantumLockManager("ReceiptProcessing", editDTO.RECEIPT_ID))
                    {
                        lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                        lockManager.Lock();
                        // Runs before any edit step and pairs with the AppServiceCommon.Commit
                        // call below, the same order UpdateReceipt uses.
                        UnitOfWorkWrap.ProhibitCommit();
                        // The order matters: the cache must know the receipt before Init loads it,
                        // and Edit works on what Init loaded.
                        relatedData.Register(editDTO.RECEIPT_ID);
                        receiptService.Init(editDTO.RECEIPT_ID);
                        receiptService.Edit(editDTO);
                        // Read after Edit, so it holds the new values that are compared with the
                        // ORIGINAL_ ids the caller sent.
                        var order =relatedData.GetOrder();
                        receiptService.UpdateReceipt();
                        //入库单：维护日志
                        common.ReceiptOperationNew(receiptService.ReceiptId, string.Empty, "InboundInfoService_000333", string.Empty, "InboundInfoService_000015", unity, UnitOfWork);
                        // When the external receipt id or the PO id changed, every receipt_detail
                        // row of the receipt gets the new values and an update stamp. The user id
                        // is null when nobody is logged in.
                        if(editDTO.ORIGINAL_EXTERNAL_RECEIPT_ID != order.EXTERNAL_RECEIPT_ID || editDTO.ORIGINAL_PO_ID != order.PO_ID){
                            var query = new QueryModel();
                            query.Items.Add(new ConditionItem { Field = "RECEIPT_ID", Value = order.RECEIPT_ID });
                            var userId = UserContext.GetLoginUser()?.UserID;
                            UnitOfWorkWrap.BatchUpdate<receipt_detail>(query, n => new receipt_detail { PO_ID= order.PO_ID, EXTERNAL_RECEIPT_ID= order.EXTERNAL_RECEIPT_ID, UPDATED_DATE= DateTime.Now, UPDATED_BY= userId });
                        }
                        // Inside the commit callback, failures of the UDF save and of CompleteFunc
                        // are only logged at debug level, so they never fail the receipt.
                        // SendMessage runs on a separate task context.
                        AppServiceCommon.Commit(this,()=>{
                            try
                            {
                                udfMethod.SaveUdfData(relatedData.GetOrder(), editDTO, UnitOfWork.DataContext);
                            }
                            catch (Exception ex)
                            {
                                Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex.Message);
                            }
                            try
                            {
                                if (receiptService.CompleteFunc != null)
                                {
                                    receiptService.CompleteFunc();
                                }
                            }
                            catch (Exception ex)
                            {
                                Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex.Message);
                            }
                            new TaskContextWithWh(unity).RunAsync(taskUnity =>//异步任务，结果不会影响主线程
                            {
                                taskUnity.Resolve<IReceiptProcessService>().SendMessage();
                            });
                        });
                        // The batch gets at most one success entry, whatever the number of
                        // receipts that succeed. Example: three receipts with the second failing
                        // yields [Y, N for the second].
                        if (!flag)
                        {
                            flag = true;
                            result.Add(new SyncResult { IS_OK = "Y" });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The failed DTO is returned in DATA so the caller can see which receipt
                    // failed.
                    result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message, DATA = editDTO });
                    LogEx.LogInfo("编译入库单失败,Request:" + JsonConvert.JsonSerializer(editDTO, false));
                    LogEx.LogInfo("编译入库单失败:" + JsonConvert.JsonSerializer(ex, false));
                }
            }
            return result;
        }

        /// <summary>
        /// Caller-supplied actions over the related-data cache; each setter call replaces the whole
        /// list.
        /// </summary>
        private List<Action<CacheReceiptRelatedData>> _additionalCommitBeforeProcess;

        private List<Action<CacheReceiptRelatedData>> _additionalCommitAfterProcess;

        public void SetAdditionalProcess(List<Action<CacheReceiptRelatedData>> additionalProcess)
        {
            this._additionalCommitBeforeProcess = additionalProcess;
        }

        public void SetAdditionalAfterProcess(List<Action<CacheReceiptRelatedData>> additionalProcess)
        {
            this._additionalCommitAfterProcess = additionalProcess;
        }

        protected void InitProcess(InboundFlowAbstratorProcessor processor)
        {
            // Uses the default options built by InitOptions.
            InitProcess(processor, InitOptions());
        }

        /// <summary>
        /// 批量处理
        /// </summary>
        /// <typeparam name="T">动作类型</typeparam>
        /// <typeparam name="T2">操作类型</typeparam>
        /// <param name="receiptId">入库单编码</param>
        /// <param name="processDescr">操作描述</param>
        /// <param name="getProcessLineIdFunc">获取操作明细ID方法</param>
        /// <param name="processGroupFunc">操作分组方法</param>
        /// <param name="batchProcessFillAction">批量操作赋值方法</param>
        /// <param name="batchProcessFunc">批量操作方法</param>
        /// <param name="processor">处理器</param>
        /// <returns>批量接口处理统一的SyncResult结果集</returns>
        public List<SyncResult> ReceiptProcessAsPossible<T, T2>(string receiptId, string processDescr, Func<List<T2>> getProcessLineIdFunc, Func<List<T2>, IEnumerable<IGrouping<string, T>>> processGroupFunc, Action<List<T>> batchProcessFillAction, Func<List<T>, decimal> batchProcessFunc, InboundFlowAbstratorProcessor processor, bool isWholeOrderProcess = false, bool isDetached = false)
        {
            List<SyncResult> result = new List<SyncResult>();
            using (QuantumLockManagerProxy lockManager = QuantumLockManagerProxy.GetQuantumLockManager("ReceiptProcessing", receiptId))
            {
                //更新锁的存活时间为30分钟
                lockManager.SetExpireTime((int)(30 * 60 * 1000));
                lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                lockManager.Lock();
                var cacheManager = unity.Resolve<CacheManagerEx>();
                // Stores processDescr under "ReceiptProcessingDescr" plus the receipt id;
                // GetConcurrencyMsg reads a different key, "ReceiptManualProcessingDescr".
                cacheManager.Set<string>(new string[] { "ReceiptProcessingDescr", receiptId }, processDescr, lockManager.ExpireSecondTime);
                // Line ids are fetched only after the lock is held.
                var processLineIds = getProcessLineIdFunc();
                // With no lines, a single N result is returned before the processor is initialised
                // or anything is committed.
                if (!processLineIds.Any())
                {
                    result.Add(new SyncResult { IS_OK = "N", DATA_ID = receiptId, ERROR_MSG = C.R("ReceiptAppService_Check5") });
                    return result;
                }
                InitProcess(processor);
                // Declared dynamic, so ProcessResult and TotalQty are resolved at run time from
                // whatever the batch method returns.
                dynamic processResult;
                if (isWholeOrderProcess)
                {
                    // The whole-order path takes its detached mode from the caller and does not
                    // reset it afterwards.
                    UnitOfWorkWrap.SetDetachedCommitted(isDetached);
                    processResult = BatchProcessWholeOrder(receiptId, processLineIds, processGroupFunc, batchProcessFillAction, batchProcessFunc, cacheManager, lockManager.ExpireSecondTime);
                    result.AddRange(processResult.ProcessResult);
                }
                else
                {
                    //作业单未确认行数量超过200，则不统一事务提交
                    UnitOfWorkWrap.SetDetachedCommitted(processLineIds.Count > 200);
                    processResult = BatchProcess(receiptId, processLineIds, processGroupFunc, batchProcessFillAction, batchProcessFunc, cacheManager, lockManager.ExpireSecondTime);
                    result.AddRange(processResult.ProcessResult);
                    UnitOfWorkWrap.ResetDetachedCommitted();
                }

                // The Y entry is added before the header update. When UpdateReceipt returns false,
                // the same list is returned and the failure appears only in the log.
                if (processResult.TotalQty > 0)
                {
                    result.Add(new SyncResult { IS_OK = "Y", DATA_ID = receiptId });
                    if (!UpdateReceipt(receiptId, processResult.TotalQty, processor))
                    {
                        return result;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Blocks commits, resets and recalculates the order with totalQty, then commits. Any
        /// exception is logged with the receipt id and turned into false rather than rethrown.
        /// </summary>
        protected bool UpdateReceipt( string receiptId, decimal totalQty, InboundFlowAbstratorProcessor processor)
        {
            try
            {
                UnitOfWorkWrap.ProhibitCommit();
                processor.ResetToUpdateOrder(totalQty,true);
                processor.UpdateOrder(totalQty);
                AppServiceCommon.Commit(this);
            }
            catch (Exception ex)
            {
                LogEx.LogError("更新主单[" + receiptId + "]失败:" + JsonConvert.JsonSerializer(ex, false));
                return false;
            }
            return true;
        }
       
        protected static string GetConcurrencyMsg(string receiptId, CacheManagerEx cacheManager)
        {
            // Formats resource ReceiptAppService_Check6 with the receipt id and the cached
            // manual-operation description, falling back to "手工操作" when nothing is cached; the
            // formatted text is passed through C.R again.
            return C.R(string.Format(C.R("ReceiptAppService_Check6"), receiptId, C.R(cacheManager.Get<string>(new string[] { "ReceiptManualProcessingDescr", receiptId }) ?? "手工操作")));
        }

        /// <summary>
        /// 更新入库单明细SKU主数据缓存（空库房保存入库单、库房转储入库单、转储预约单生成入库单时需调用）
        /// </summary>
        private void UpdateSkuMasterCache()
        {
            // Fire-and-forget: the SKU cache refresh runs on its own task context and its result
            // is not awaited.
            new TaskContextWithWh(unity).RunAsync(taskUnity =>//异步任务，结果不会影响主线程
            {
                taskUnity.Resolve<skuService>().HandlingSkuCache();
            });
        }

        /// <summary>
        /// 更新装车计划明细SKU主数据缓存（班组年底分配入库单、库房转储入库单、转储预约单生成入库单时需调用）
        /// </summary>
        private void UpdateLoadPlanSkuMasterCache()
        {
            // Same fire-and-forget pattern as UpdateSkuMasterCache, for the load-plan SKU cache.
            new TaskContextWithWh(unity).RunAsync(taskUnity =>//异步任务，结果不会影响主线程
            {
                taskUnity.Resolve<skuService>().HandlingLoadPlanSkuCache();
            });
        }

        /// <summary>
        /// 推送先进先出导出MES合格品告警信息队列
        /// </summary>
        private void CalcuateReceiptMESTask()
        {
            //入库单相关操作需要增加先进先出导出队列推送
            new TaskContextWithWh(unity).RunAsync(taskUnity =>
            {
                // The send is queued on a separate task context; the caller does not wait for it.
                taskUnity.Resolve<IMQProducerService>().CalcuateReceiptMES();
            });
        }

        /// <summary>
        /// 推送计算收货单自动关闭时间队列
        /// </summary>
        private void CalcuateReceiptCloseTask()
        {
            //收货单相关操作需要增加收货单关闭时间队列
            new TaskContextWithWh(unity).RunAsync(taskUnity =>
            {
                // Resolved from the task's own container rather than reusing this instance's
                // process service.
                taskUnity.Resolve<IReceiptProcessService>().CalcuateReceiptClose();
            });
        }

        /// <summary>
        /// 入库单更新先进先出告警信息队列,推送先进先出告警信息SC到AGVMQMES系统队列
        /// </summary>
        private void UpdateReceiptMESTask()
        {
            //入库单相关操作需要增加先进先出告警信息SC到AGVMQMES系统队列
            new TaskContextWithWh(unity).RunAsync(taskUnity =>
            {
                // Queued without awaiting, like the other MES helpers.
                taskUnity.Resolve<IMQProducerService>().UpdateReceiptMES();
            });
        }

        /// <summary>
        /// 入库单导出mes开批生产单队列
        /// </summary>
        private void SendReceiptTask()
        {
            new TaskContextWithWh(unity).RunAsync(taskUnity =>
            {
                // Queued without awaiting; any failure stays inside the background task.
                taskUnity.Resolve<IMQProducerService>().ReceiptExportTask();
            });
        }
        #endregion
    }
}
