/*
 * Runs outbound-order operations for the application service: cancelling whole orders back to new
 * in batches, picking and shipping a whole order in one step, recommending cartons, and creating
 * outbound orders either with one commit per order or with a single commit for all. Helper methods
 * collect distinct line ids for processing and fill the owner SKU and lot caches before processors
 * run. Processors are prepared through InitProcess with auto-commit disabled, so each operation
 * ends with an explicit AppServiceCommon.Commit. Order creation and whole-order pick-to-ship take
 * distributed locks, keyed by a key built from the order or by the order id, and hold them until
 * the commit is done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI.Service;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.OutboundClient;
using FunctionStatusProxyService;
using SCM.WMS7.Service.Common.Processor.CreateShippingOrder;
using SCM.WMS7.Service.IService;
using CanonicalCode;
using SCM.WMS7.Service.Common.Application;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Outbound;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class ShippingOrderAppService : IAppService
    {
        /// <summary>
        /// 整单取消到新建
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        public List<SyncResult> WholeOrderCancelToNew(List<string> shippingOrderIds, bool isCancelWave = false)
        {
            // Wave updates are switched off while the batches run and switched back on at the end,
            // where UpdateWave(WaveIds) is called once for all batches instead of once per order.
            SetIsUpdateWave(false);
            var result = new List<SyncResult>();
            var batchProcess = Unity.Resolve<WholeOrderBatchProcess>();
            // Counts the detail lines of each requested order and keeps only the orders at or
            // above the batch processor's large-line threshold; orders below that threshold get no
            // entry here.
            var counts = Unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<shipping_order_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID))
                            .GroupBy(n => n.SHIPPING_ORDER_ID)
                            .Select(n => new { SHIPPING_ORDER_ID = n.Key, LINE_COUNT = n.Count() })
                            .Where(n => n.LINE_COUNT >= batchProcess.LargeLineCount).ToList();
            // Any counted order with more than 1000 lines is rejected and gets one failure result.
            // It is removed from both lists, including the caller's shippingOrderIds, which is
            // changed in place. For example, an order with 1200 lines yields IS_OK "N" and is
            // never executed.
            List<string> detailCountLimitOrderIds = counts.Where(n => n.LINE_COUNT > 1000).Select(n => n.SHIPPING_ORDER_ID).ToList();
            counts.RemoveAll(n => detailCountLimitOrderIds.Contains(n.SHIPPING_ORDER_ID));
            shippingOrderIds.RemoveAll(n => detailCountLimitOrderIds.Contains(n));
            result.AddRange(detailCountLimitOrderIds.Select(n => new SyncResult { IS_OK = "N", ERROR_MSG = string.Format("订单明细行超过[{0}]只能单步处理".R(), 1000) }));


            // The batch processor splits the remaining ids into batches and is given the line
            // counts of the large orders.
            batchProcess.Init(shippingOrderIds, counts.Select(n => new LargeLineCountBatchData { OrderId = n.SHIPPING_ORDER_ID, LineCount = n.LINE_COUNT }).ToList());
            var batchIds = batchProcess.GetBatchOrderIds();
            foreach (var batch in batchIds)
            {
                var subResult = ExecuteWholeOrderCancelToNew(batch, batchProcess, isCancelWave);
                result.AddRange(subResult);
                // For large-line dealing, a batch whose sub-result is non-empty and fully
                // successful lets the loop continue. An empty sub-result or any failure marks the
                // large-line dealing as completed.
                if (batchProcess.LargeLineBatchDealData != null)
                {
                    if (subResult.Count != 0 && !subResult.Any(n => n.IS_OK == "N"))
                    {
                        continue;
                    }
                    batchProcess.LargeLineBatchDealData.IsBatchDealCompleted = true;
                }
            }
            // If nothing was processed at all, the result is a single failure; otherwise the
            // results are passed through CommonMethod.MergeSucceedResult.
            if (result.Count == 0)
            {
                result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = "没有需要处理的订单数据" });
            }
            else
            {
                result = CommonMethod.MergeSucceedResult(result);
            }

            SetIsUpdateWave(true);
            UpdateWave(WaveIds);
            return result;

        }
        /// <summary>
        /// 操作流程初始化: auto-commit off (the caller commits once), the request's cached order
        /// data and the given options.
        /// </summary>
        protected void InitProcess(OutboundFlowAbstratorProcessor processor, ShippingOrderOptions options)
        {
            processor.DisabledAutoCommit();
            processor.SetRelatedData(Unity.Resolve<CacheShippingOrderRelatedData>());
            processor.SetOptions(options);
        }
        /// <summary>
        /// Commits the work of this service (see AppServiceCommon.Commit); completedFunc runs after
        /// the commit.
        /// </summary>
        protected void Commit(Action completedFunc = null)
        {
            AppServiceCommon.Commit(this, completedFunc);
        }
        /// <summary>
        /// The distinct LINE_IDs of the order details matching filter, only among lineIds when given.
        /// </summary>
        protected List<decimal> GetDetailProcessLineIds(Expression<Func<shipping_order_detail, bool>> filter, List<decimal> lineIds = null)
        {
            return GetProcessLineIds<shipping_order_detail>(filter, n => n.LINE_ID, lineIds);
        }
        /// <summary>
        /// The distinct order line ids (select) of the rows matching filter: only among lineIds when
        /// given, only rows with those PICK_IDs when pickIds is given, narrowed by query when given.
        /// </summary>
        protected List<decimal> GetProcessLineIds<T>(Expression<Func<T, bool>> filter, Expression<Func<T, decimal>> select, List<decimal> lineIds = null,
            List<string> pickIds = null, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query = null) where T : class
        {
            // Filters are applied in this order: the typed filter, then PICK_ID membership built
            // as a dynamic lambda from the property name, then the dynamic query model. When
            // pickIds is given, T therefore needs a PICK_ID property.
            var holder = Unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery(filter);
            if (pickIds != null && pickIds.Any())
            {
                var lambda = new DefaultLambdaExpression<T>();
                lambda.Contains("PICK_ID", pickIds);
                holder = holder.Where(lambda.GetExpression());
            }
            if (query != null)
            {
                holder = Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(holder, query);
            }
            var ids = holder.Select(select);
            // The lineIds restriction is applied to the projected ids. A null or empty list means
            // no restriction, not an empty result.
            if (lineIds != null && lineIds.Any())
            {
                ids = ids.Where(n => lineIds.Contains(n));
            }
            return ids.Distinct().ToList();
        }
        /// <summary>
        /// 预处理数据（增加缓存）
        /// </summary>
        protected void PrepareCacheData(List<shipping_pick_detail> picks, bool hasInvLot = false)
        {
            // Picks are grouped by SKU_OWNER_ID, falling back to OWNER_ID when it is null, so each
            // owner's distinct SKUs are cached in one call. For example, a pick with SKU_OWNER_ID
            // null, OWNER_ID "A" and SKU "S1", plus a pick with SKU_OWNER_ID "A" and SKU "S1",
            // give one call for owner "A" with ["S1"].
            foreach (var item in picks.GroupBy(n => n.SKU_OWNER_ID ?? n.OWNER_ID))
            {
                string ownerId = item.Key;
                string[] skuIds = item.Select(n => n.SKU_ID).Distinct().ToArray();
                PrepareSkuData(ownerId, skuIds);
            }
            // Lots are collected across all owners and cached in a single call.
            var lotIds = picks.Select(n => n.LOT).Distinct().ToList();
            PrepareLotData(lotIds, hasInvLot);
        }


        /// <summary>
        /// 预处理数据（增加缓存）: 货主这些货品的出库货品信息; 给出出库单时, 再把该单这些货品的拣货批次的批属性加入缓存
        /// </summary>
        protected void PrepareCacheData(CrudRepositoryBase repo, CacheShippingOrderRelatedData relatedData, string shippingOrderId, string ownerId, string[] skuIds)
        {
            PrepareSkuData(ownerId, skuIds);
            // Without an order id, only the SKU data is cached.
            if (string.IsNullOrEmpty(shippingOrderId))
            {
                return;
            }
            // Only this order's picks for the given SKUs are taken from the related data. Their
            // lot attributes are read from the repository and filled into the same cache object.
            var picks = relatedData.GetPicks().Where(n => n.SHIPPING_ORDER_ID == shippingOrderId && skuIds.Contains(n.SKU_ID)).ToList();
            var lotIds = picks.Select(n => n.LOT).Distinct().ToList();
            relatedData.Fill(picks, repo.GetByQuery<lot_attribute>(n => lotIds.Contains(n.LOT)));
        }

        private void PrepareSkuData(string ownerId, string[] skuIds)
        {
            Unity.Resolve<CacheOwnerInfo>().CacheOutboundSkuInfos(ownerId, skuIds);
        }
        private void PrepareLotData(List<string> lotIds, bool hasInvLot = false)
        {
            var cacheLotData = Unity.Resolve<CacheLotData>();
            // IncludeInvLot is called before InitNew, so the option is already set when the lot
            // ids are passed in.
            if (hasInvLot)
            {
                cacheLotData.IncludeInvLot();
            }
            cacheLotData.InitNew(lotIds);
        }

        /// <summary>
        /// 推荐耗材
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        public List<SyncResult> RecommendationCartonType(List<string> shippingOrderIds)
        {
            var errors = new List<SyncResult>();
            // Each order id is handled on its own with a freshly resolved service. A failure is
            // recorded with its order id and the loop continues.
            foreach (var id in shippingOrderIds)
            {
                try
                {
                    var shippingOrderService = unity.Resolve<IShippingOrderService>();
                    shippingOrderService.Init(id);
                    shippingOrderService.RecommendAndSaveOrderAdviseCarton();
                }
                catch (Exception ex)
                {
                    errors.Add(new SyncResult { IS_OK = "N", DATA_ID = id, ERROR_MSG = ex.Message });
                }

                // Commit runs for every id, whether processing succeeded or a failure was caught.
                AppServiceCommon.Commit(this);

            }
            // The result lists only failures. When there are none, a single success entry without
            // DATA_ID is returned.
            if (errors.IsEmpty())
            {
                errors.Add(new SyncResult { IS_OK = "Y" });
            }
            return errors;
        }
        /// <summary>
        /// 整单拣货到发运
        /// </summary>
        public void WholeOrderPickToShipping(string shippingOrderId)
        {
            // The lock is keyed by the order id, so two callers cannot pick and ship the same
            // order at once. The finally block releases it even when processing throws. The expiry
            // is set to 300 * 1000.
            var lock4OrderProcessing = QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", shippingOrderId);
            try
            {
                // 锁单处理接口状态
                lock4OrderProcessing.SetExpireTime(300 * 1000);
                lock4OrderProcessing.SetWhId(CommonMethod.GetWhGid(unity));

                lock4OrderProcessing.Lock();

                var pick = Unity.Resolve<PickProcessor>();
                var shipping = Unity.Resolve<ShippingProcessor>();

                var relatedData = Unity.Resolve<CacheShippingOrderRelatedData>();

                // Loads this order's header, process, detail and pick rows into the request cache.
                // The two trailing filters keep only rows of this order with ALLOCATED_QTY above
                // zero.
                relatedData.Fill(new List<string> { shippingOrderId },
                    new List<shipping_order>(),
                    new List<shipping_process>(),
                    new List<shipping_process_list>(),
                    new List<shipping_order_detail>(),
                    null, null, null, null, null,
                    new List<shipping_pick_detail>(),
                    null,
                    n => n.SHIPPING_ORDER_ID == shippingOrderId && n.ALLOCATED_QTY > 0,
                    n => n.SHIPPING_ORDER_ID == shippingOrderId && n.ALLOCATED_QTY > 0);
                relatedData.Register(shippingOrderId);
                var picks = relatedData.GetPicks();
                // If there are no allocated picks, there is nothing to pick, so the call fails
                // before any processor runs.
                if (!picks.Any())
                {
                    throw new BusinessException("数据不存在或已删除");
                }
                // Both processors get the same options object with order updates allowed. Through
                // InitProcess, both also get deferred commits and the related data resolved from
                // Unity.
                var option = InitOptions();
                option.ProhibitUpdateOrder = false;

                InitProcess(pick, option);
                InitProcess(shipping, option);

                pick.IsUsedNewUpdateOrder = true;
                shipping.SetIsProcessIgnoreStatus(true);
                shipping.IsUsedNewUpdateOrder = true;
                // Picking runs first, and its resulting pick details are the input of the shipping
                // processor, which has SetIsProcessIgnoreStatus(true) set.
                pick.SetProcessData(picks);
                pick.Exceute(shippingOrderId);

                shipping.SetProcessData(pick.PickDetails);
                shipping.Exceute(shippingOrderId);

                // One commit covers both steps. Messages are sent and the wave is updated only
                // after the commit returns.
                AppServiceCommon.Commit(this, "拣-发");
                AppServiceCommon.SendMessage(this.Unity);
                UpdateWave(relatedData.GetOrder());
            }
            finally
            {
                if (lock4OrderProcessing != null)
                {
                    lock4OrderProcessing.Dispose();
                }
            }
        }
        /// <summary>
        /// 创建出库单（尽可能多）
        /// </summary>
        /// <param name="editDTOs"></param>
        /// <returns></returns>
        public List<SyncResult> CreateShippingOrderAsPossible(List<ShippingOrderEditDTO> editDTOs)
        {
            var result = new List<SyncResult>();
            // An empty request returns an empty list.
            if (editDTOs.Count == 0)
            {
                return result;
            }
            var udfMethod = unity.Resolve<UdfMethod>();
            var relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            var service = unity.Resolve<IShippingOrderProcessService>();

            // Data for all DTOs is prepared in one call before the loop, and the loop then works
            // through the orders sorted by owner.
            service.PrepareData(editDTOs);
            foreach (var editDTO in editDTOs.OrderBy(n => n.OWNER_ID))
            {
                try
                {
                    // Each order gets its own lock and commit, so a failure adds only a failure
                    // result and the remaining orders are still created. The lock is taken only
                    // when a unique key comes back; otherwise the order is saved without a lock.
                    // Disposing the locker after the commit frees it.
                    using (var locker = QuantumLockManagerProxy.GetQuantumLockManager("SaveShippingOrder"))
                    {
                        locker.SetWhId(CommonMethod.GetWhGid(unity));
                        string key = GetShippingOrderUniqueKey(editDTO);
                        if (!string.IsNullOrEmpty(key))
                        {
                            locker.Init(key);
                            locker.Lock();
                        }
                        // ProhibitCommit stops intermediate commits, so the order and its details
                        // are written by the single commit below.
                        UnitOfWorkWrap.ProhibitCommit();

                        service.Create(editDTO);

                        if (editDTO.ShippingOrderDetailList != null && editDTO.ShippingOrderDetailList.Any())
                        {
                            // Each detail takes its owner, order id and SKU owner from the header,
                            // overwriting its own values. EXTERNAL_ORDER_ID is copied from the
                            // header only when the detail's value is blank.
                            foreach (var detail in editDTO.ShippingOrderDetailList)
                            {
                                if (string.IsNullOrEmpty(detail.EXTERNAL_ORDER_ID))
                                {
                                    detail.EXTERNAL_ORDER_ID = editDTO.EXTERNAL_ORDER_ID;
                                }
                                detail.OWNER_ID = editDTO.OWNER_ID;
                                detail.SHIPPING_ORDER_ID = editDTO.SHIPPING_ORDER_ID;
                                detail.SKU_OWNER_ID = editDTO.SKU_OWNER_ID;
                            }

                            service.AttachOrderDetails(editDTO.ShippingOrderDetailList, "new", true);
                            service.UpdateOrder(false);
                        }

                        // Registered extra steps run on the cached related data before the commit,
                        // so their changes are saved in the same commit.
                        if (_additionalSaveOrderCommitBeforeProcess != null)
                        {
                            foreach (var process in _additionalSaveOrderCommitBeforeProcess)
                            {
                                process(relatedData);
                            }
                        }
                        // This callback runs after the commit. A failure while saving the
                        // user-defined fields is logged at debug level and does not fail the
                        // order. The event log is sent on a background task using its own resolved
                        // services.
                        AppServiceCommon.Commit(this, () =>
                        {
                            try
                            {
                                udfMethod.SaveUdfData(relatedData.GetOrder(), editDTO, UnitOfWork.DataContext);
                            }
                            catch (Exception ex)
                            {
                                //业务逻辑不更改，直接让出库单创建成功 备注：不影响出库单主流程
                                LogEx.LogDebug(ex.Message);
                            }

                            new TaskContextWithWh(unity).RunAsync(taskUnity =>
                            {
                                taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                            });
                        });

                        result.Add(new SyncResult { IS_OK = "Y", DATA_ID = editDTO.SHIPPING_ORDER_ID });
                    }
                }
                catch (Exception ex)
                {
                    // The failed DTO is returned in DATA, and both the request and the exception
                    // are logged as JSON.
                    result.Add(new SyncResult { IS_OK = "N", DATA_ID = editDTO.SHIPPING_ORDER_ID, ERROR_MSG = ex.Message, DATA = editDTO });
                    LogEx.LogInfo("创建出库单失败,Request:" + JsonConvert.JsonSerializer(editDTO));
                    LogEx.LogInfo("创建出库单失败:" + JsonConvert.JsonSerializer(ex));
                }
            }
            return result;
        }
        public void CreateShippingOrdersAndBatchCommit(List<ShippingOrderEditDTO> editDTOs)
        {
            // All unique keys are locked first under one locker, then all orders are created and
            // committed once. If any Create throws, nothing is committed and the using block
            // releases the locks.
            var keys = GetShippingOrderUniqueKeys(editDTOs);
            using (var locker = QuantumLockManagerProxy.GetQuantumLockManager("SaveShippingOrder"))
            {
                locker.SetWhId(CommonMethod.GetWhGid(unity));
                foreach (var key in keys)
                {
                    locker.Init(key);
                    locker.Lock();
                }
                UnitOfWorkWrap.ProhibitCommit();
                var service = unity.Resolve<IShippingOrderProcessService>();
                service.PrepareData(editDTOs);
                foreach (var editDTO in editDTOs)
                {
                    service.Create(editDTO);
                }
                AppServiceCommon.Commit(this);
            }
        }
        /// <summary>
        /// 根据出库单数据获取数据唯一标识信息
        /// </summary>
        /// <param name="editDTO"></param>
        /// <returns></returns>
        private string GetShippingOrderUniqueKey(ShippingOrderEditDTO editDTO)
        {
            // A null key means the caller takes no lock; a blank external order id always gives
            // null.
            if (string.IsNullOrWhiteSpace(editDTO.EXTERNAL_ORDER_ID)) { return null; }

            var cache = unity.Resolve<CacheSysSetting>();
            // The owner's SYS-10002 setting decides the key. A blank value or "Y" gives no key.
            cache.Register(editDTO.OWNER_ID, new[] { "SYS-10002" });
            var owner_setting = cache.Get("SYS-10002");
            if (string.IsNullOrWhiteSpace(owner_setting?.VALUE) ||
                owner_setting.VALUE == "Y")
            {
                return null;
            }
            else
            {
                List<string> set = new List<string>();
                // "N" gives a key on EXTERNAL_ORDER_ID alone. Any other value is read as a
                // comma-separated field list, with EXTERNAL_ORDER_ID put first if it is missing.
                // For example, "A,B" becomes EXTERNAL_ORDER_ID, A, B, while "B,EXTERNAL_ORDER_ID"
                // is kept as given.
                if ("N" != owner_setting.VALUE)
                {
                    var keys = owner_setting.VALUE.Split(',').RemoveNull().Distinct().ToList();
                    set.AddRange(keys);
                }

                if (set.Count == 0 || !set.Contains("EXTERNAL_ORDER_ID"))
                {
                    set.Insert(0, "EXTERNAL_ORDER_ID");
                }

                return CommonMethod.GenerateUniqueKey(editDTO, set.ToArray());
            }
        }
    }

}
