/*
 * Distributes received stock of one SKU to outbound orders that already sit in a wave.
 * XDDistribute takes the receipts' expected arrival date and groups the undistributed receive
 * histories by LOT_ATTR01 and SKU_PROPERTY. It then selects orders of the same owner and SKU that
 * are new or partly allocated, picked or shipped and whose requested arrival falls one to two days
 * after that date. The one distribute rule of those waves' templates sets a quantity per order for
 * each lot, following customer distribute sequence. The orders are then locked, their shipping
 * data is loaded into a cache shared with the allocation processor, and every lot is confirmed in
 * one read-committed transaction before the wave statuses are refreshed.
 */
using FunctionStatusProxyService;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataPrepare;
using SCM.WMS7.Service.Common.DistributeOnlyStrategy.TBrarito;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.Core;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    ///   第三方对接
    /// </summary>
    public partial class TBraritoService : BaseService, ITBraritoService, IAppService
    {
        /// <summary>
        /// 渠道自动分配
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <param name="skuId"></param>
        public void XDDistribute(List<string> receiptIds, string skuId)
        {
            // The unit of work resolved here is the one the distribute strategy saves its
            // temporary data into; it is committed inside the transaction below.
            var unitOfWork = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var distributeService = _unity.Resolve<DistributeService>();
            var distributeRuleService = _unity.Resolve<DistributeRuleService>();
            #region 根据入库单获取收货日期
            // Only one date is read, whichever matching receipt the query returns first, so all
            // receipts in the call share a single reference date.
            var dt1 = _repo.GetQueryableByQuery<receipt>(n => receiptIds.Contains(n.RECEIPT_ID), false)
                .Select(n => n.EXPECTED_ARRIVAL_DATE).FirstOrDefault();
            // Fails the whole call when no receipt matches or the returned receipt has no expected
            // arrival date.
            if (!dt1.HasValue)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有设置{2}"), C.R("RECEIPT_ID"), receiptIds.Plain(), C.R("EXPECTED_ARRIVAL_DATE")));
            }
            // Drops the time of day so the order window below starts and ends at midnight.
            dt1 = dt1.Value.Date;
            #endregion

          
            // Init must run before BuildUndistributedHistorys, which builds on the receipts and
            // SKU given here.
            distributeService.Init(receiptIds, skuId);
            #region 根据收货指令获取批号组，根据批号排序查询
            var receiveHistorys = distributeService.BuildUndistributedHistorys();

            // Each key is a LOT_ATTR01 plus SKU_PROPERTY pair, and its histories are ordered by
            // LPN_ID.
            var lotDic = receiveHistorys.GroupBy(n => new { n.LOT_ATTR01, n.SKU_PROPERTY }).ToDictionary(n => n.Key, n =>n.ToList().OrderBy(m=>m.LPN_ID).ToList());

            // Builds a query condition that matches orders carrying any of the lot key pairs found
            // above.
            var dynamicsearch = CommonMethod.BuildKeyOrGroupSearchParameters(lotDic.Keys.ToList().Cast<dynamic>().ToList(),
                (field, d) => { return field == "LOT_ATTR01" ? d.LOT_ATTR01 : d.SKU_PROPERTY; }, false, "LOT_ATTR01", "SKU_PROPERTY");
            // For arrival day D, orders requested from D+1 00:00 up to and including D+2 00:00
            // qualify.
            dynamicsearch.QueryModel.Items.Add(new ConditionItem()
            { Field = "REQUEST_ARRIVAL_DATE", Method = QueryMethod.GreaterThanAndEqual, Value = dt1.Value.AddDays(1) });
            dynamicsearch.QueryModel.Items.Add(new ConditionItem()
            { Field = "REQUEST_ARRIVAL_DATE", Method = QueryMethod.LessThanAndEqual, Value = dt1.Value.AddDays(2) });
            // Owner and SKU for the order query come from this first history, so all histories are
            // treated as one owner and SKU.
            var firstReceiveHistory = receiveHistorys.First();

            #endregion

            //根据货主、商品、状态 过滤订单
            int[] orderStatus = { OrderStatus.New, OrderStatus.PartAllocated, OrderStatus.PartPicked, OrderStatus.PartShipped };
            // Combines the owner, SKU and status filter with the lot and date conditions built
            // above.
            var StatusOrders = _repo.GetQueryableByQuery<v_shipping_detail_list>(
                n => n.OWNER_ID == firstReceiveHistory.OWNER_ID && n.SKU_ID == firstReceiveHistory.SKU_ID && orderStatus.Contains(n.ORDER_STATUS_SC), false)
                .Where(dynamicsearch.QueryModel).ToList();
            //过滤出订单限制的波次
            StatusOrders = StatusOrders.Where(x => !string.IsNullOrWhiteSpace(x.WAVE_ID)).ToList();
            // With no waved order in the window there is nothing to distribute, and the call ends
            // before any lock or write.
            if (StatusOrders.Count == 0)
            {
                return;
            }
            var waveIds = StatusOrders.Select(n => n.WAVE_ID).Distinct().ToList();

            CheckOrderAllInWave(StatusOrders, waveIds);

            #region 获取订单的分配规则   一个分配波次模板只能带一个分配规则
            // The distribute rule is taken from the wave templates of the waves the orders belong
            // to.
            var wavesTemplateIds = _repo.GetQueryableByQuery<wave>(n => waveIds.Contains(n.WAVE_ID), false).AsNoTracking().Select(n => n.WAVE_TEMPLATE_ID).ToList();
            var wavesTemplate = _repo.GetByQuery<wave_template>(n => wavesTemplateIds.Contains(n.WAVE_TEMPLATE_ID), true, true);
            var distributeRuleIds = wavesTemplate.Select(n => n.DISTRIBUTE_RULE_ID).Distinct().ToList();
            CheckDistributeRuleUniqueInWaveTemplate(wavesTemplateIds, wavesTemplate, distributeRuleIds);
            // After the uniqueness check, the first rule ID is used for every lot.
            var distributeRuleId = distributeRuleIds.First();
            #endregion

            // Owner-level switch with a default of off; it is passed to the rule service as its
            // distribute-by-UOM flag.
            var isOpenDistributeByUom = CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10151", firstReceiveHistory.OWNER_ID, false);

            #region 生成分配明细  -一条out 对应多条批次组 分配详情  表示一行可以分配多条批次
            distributeRuleService.RegisterRule(distributeRuleId);
            distributeRuleService.SetDistributeByUom(isOpenDistributeByUom);
            // Each entry pairs a lot's positive distribute lines with the receive histories they
            // draw from.
            var lotDetails = new List<Tuple<List<DistributeDetailQueryDTO>, List<receipt_detail_history>>>();
            var customerIds = StatusOrders.Select(n => n.CUSTOMER_ID).Distinct().ToList();
            var customers = _repo.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID), true);
            // Customers with no DISTRIBUTE_SEQUENCE get 0 in this map.
            var customerSeqDic = customers.Select(n => new { n.CUSTOMER_ID, n.DISTRIBUTE_SEQUENCE }).ToDictionary(n => n.CUSTOMER_ID, n => (int)n.DISTRIBUTE_SEQUENCE.GetValueOrDefault());
            foreach (var lot in lotDic)
            {
                var receiveHistoryLot = lot.Value;
                // Orders for this lot are ranked by customer distribute sequence, with ties broken
                // by CUSTOMER_ID, before quantities are handed out.
                var lotOrders = StatusOrders.Where(n => n.LOT_ATTR01 == lot.Key.LOT_ATTR01 && n.SKU_PROPERTY == lot.Key.SKU_PROPERTY).Sort("CUSTOMER_ID", customerSeqDic).ThenBy(n => n.CUSTOMER_ID).ToList();
                if (lotOrders.Count == 0)
                {
                    continue;
                }
                var lotDetail =
                    distributeService.BuildDistributeDetails(lotOrders, customers, new LotAttributeDTO()
                    { LOT_ATTR01 = lot.Key.LOT_ATTR01, SKU_PROPERTY = lot.Key.SKU_PROPERTY });
                // The lot's total received quantity, with null counting as 0, is spread over the
                // lot's detail lines by the registered rule.
                distributeRuleService.CalcDistributeQty(receiveHistoryLot.Sum(n => n.RECEIVED_QTY).GetValueOrDefault(), lotDetail, "3");

                // Lines that received no quantity are dropped, and a lot whose lines are all
                // dropped adds no entry.
                lotDetail = lotDetail.Where(n => n.DISTRIBUTE_QTY > 0m).ToList();
                if (lotDetail.Count > 0)
                {
                    lotDetails.Add(new Tuple<List<DistributeDetailQueryDTO>, List<receipt_detail_history>>(lotDetail, receiveHistoryLot));
                }

              

            }
            #endregion

            #region 对每个分配明细 生成订单分配信息 和 创建波次
            if (lotDetails.Count > 0)
            {
                // Each order is listed once even when it appears in several lots.
                var shippingOrderIds = lotDetails.SelectMany(n => n.Item1.Select(m => m.SHIPPING_ORDER_ID).Distinct()).Distinct().ToList();

                #region 订单加锁 此接口只会被程序休息线程调用,不会与页面交互操作冲突.谨防死锁
                // Every affected order is locked with the NoWait condition before its data is
                // loaded or changed.
                using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("Allocate", skuId: skuId))
                {
                    lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                    foreach (var shippingOrderId in shippingOrderIds)
                    {
                        lockManager.Init(shippingOrderId, condition: QuantumLockManagerProxy.LockCondition.NoWait, skuId: skuId);
                        lockManager.Lock();
                    }
                    #endregion

                    #region 生成订单分配信息和创建波次信息
                    var orderProcessor = _unity.Resolve<AllocationProcessor>();
                    var relatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
                    var shipping_order = new List<shipping_order>();
                    var shipping_process = new List<shipping_process>();
                    var shipping_process_list = new List<shipping_process_list>();
                    var shipping_trade_partner = new List<shipping_trade_partner>();
                    var shipping_transport = new List<shipping_transport>();
                    var shipping_udf = new List<shipping_udf>();
                    var lot_attribute = new List<lot_attribute>();
                    var inventoryDataPrepare = _unity.Resolve<OutboundDataPrepare>();
                    // Inventory transaction IDs are not prepared in this data load.
                    inventoryDataPrepare.IsPrepareInvTranId = false;
                    // The empty lists passed here are the ones later given to
                    // relatedData.InitData.
                    inventoryDataPrepare.Init(shippingOrderIds,
                        shipping_order,
                        shipping_process,
                        shipping_process_list,
                        shipping_trade_partner,
                        shipping_transport, shipping_udf, picks: null, detailWithLineIds: null, stockupDetails: null, equipmentDetails: null, lotAttrs: lot_attribute, details: null);
                    // Only detail lines of the SKU being distributed are loaded.
                    var shipping_order_detail = _repo.GetByQuery<shipping_order_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && n.SKU_ID == skuId, true);
                    // Matches shipping_detail_lot rows by each loaded line's SHIPPING_ORDER_ID and
                    // LINE_ID pair.
                    var dynamic1 = CommonMethod.BuildKeyOrGroupSearchParameters(shipping_order_detail,
                        (field, d) => { return field == "SHIPPING_ORDER_ID" ? d.SHIPPING_ORDER_ID : (object)d.LINE_ID; }, true, "SHIPPING_ORDER_ID", "LINE_ID");
                    var shipping_detail_lot = _repo.GetQueryableByQuery<shipping_detail_lot>().Where(dynamic1.QueryModel).ToList();

                    // Highest existing pick SEQ_NO per order, with 0 when an order's maximum comes
                    // back null; the map is passed to the cached related data.
                    var dic1 = _repo.GetQueryableByQuery<shipping_pick_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), false)
                        .GroupBy(n => n.SHIPPING_ORDER_ID).Select(n => new { SHIPPING_ORDER_ID = n.Key, SEQ_NO = (decimal?)n.Max(m => m.SEQ_NO) }).ToList()
                        .ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.SEQ_NO.GetValueOrDefault());
                    relatedData.InitData(shipping_order,
                        shipping_process,
                        shipping_process_list,
                        shipping_trade_partner,
                        shipping_transport,
                        shipping_udf,
                        shipping_order_detail,
                        picks: null,
                        lot_attribute,
                        shipping_detail_lot, detailUdfs: null, pickMaxSeqNoMap: dic1);
                    // Gives the processor the preloaded order data gathered above.
                    orderProcessor.SetRelatedData(relatedData);
                    orderProcessor.IsUsedNewUpdateOrder = true;
                    orderProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true, IsToLocByStage = true });
                    // Auto commit is turned off for the processor; the commits happen in the try
                    // block below.
                    orderProcessor.SetIsAutoCommit(false);
                    // Temporary distribute data is written into the local unit of work here and
                    // committed as the first step of the try block.
                    distributeRuleService.Strategy.SaveDistributeTemporaryData(unitOfWork);
                    // The transaction is opened on the service's own data context, not on the
                    // local unit of work.
                    using var transaction = _unitOfWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                    var releaseStrategy = _unity.Resolve<DistributeOnlyStrategyByLpnPool>();
                    try
                    {
                        // Commits the temporary distribute data first, then blocks commits while
                        // each lot is confirmed.
                        unitOfWork.Commit();
                        unitOfWork.ProhibitCommit();
                        distributeService.SetAllocationProc(orderProcessor);
                        foreach (var lotDetail in lotDetails)
                        {
                            // Each lot is confirmed against its own receive histories with the
                            // LPN-pool release strategy, sharing the cached related data.
                            distributeService.ConfirmOnly(lotDetail.Item1, appointedStrategy: releaseStrategy, distributedReceived: new DistributeService.DistributedReceivedHistory() { Histories = lotDetail.Item2, IgnoneDistributed = true }, relatedData: relatedData);
                        }
                        // Commits are re-enabled only after every lot has been confirmed, so the
                        // final Commit and transaction.Commit run once for all lots.
                        unitOfWork.ResetCommit();
                        unitOfWork.Commit();
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        // A failed rollback is logged at debug level so it does not replace the
                        // original exception.
                        try
                        {
                            transaction.Rollback();
                        }
                        catch (Exception rollbackEx)
                        {
                            LogEx.LogDebug(rollbackEx.Message);
                        }
                        // The original exception is logged and rethrown, so the caller sees the
                        // failure.
                        e.LogError();
                        throw;
                    }
                }
                #endregion
                #endregion
                #region 波次状态更新

                // This runs after the transaction has committed; an error while updating wave
                // status is logged at debug level and swallowed, so the distribution stays in
                // place.
                try
                {
                    var outboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();
                    foreach (var waveId in waveIds)
                    {
                        // Status is refreshed for every wave that held a selected order.
                        outboundCommonMethod.UpdateWaveStatus(string.Empty, waveId, null, _unity);
                    }
                }
                catch(System.Exception e)
                {
                    LogEx.LogDebug(e.Message);
                }
                #endregion
            }
        }
    }
}
