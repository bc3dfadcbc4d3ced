using SCM.WMS7.Proxy.ApiClientEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.MyException;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.CoreService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Review;
using SCM.WMS7.Service.Outbound.ShippingOrderProcess;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 发货单AppSrevice,主要用于处理发货单的复核
    /// </summary>
    public partial class ShippingOrderReviewAppService : ShippingOrderAppService
    {
#if CANNOT_COMPILE // every method of this merged copy is called by nothing and calls members that exist nowhere (Unity.PickRepo/WorkId/UntilValue, CacheShippingOrderRelatedData.Enqueue/WaitResult, WaveConnect.Api, ...)
  
        /// <summary>
        /// 获取发货明细根据发货单号集合
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        private List<shipping_order_detail> GetShippingDetailByIds(
            List<string> ids)
        {
            return GetEntities<shipping_order_detail>(
                n => ids.Contains(n.SHIPPING_ORDER_ID)).ToList();
        }
        /// <summary>
        /// 获取拣货记录
        /// </summary>
        /// <param name="lineIds">发货明细ID集合</param>
        /// <returns>拣货记录,key为发货明细ID,value为拣货记录</returns>
        private Dictionary<decimal, List<shipping_pick_detail>> 
            GetPickGroups(List<decimal> lineIds)
        {
            return Unity.PickRepo.GetEntities(
                n => lineIds.Contains(n.ORDER_LINE_ID.GetValueOrDefault()))
                .GroupBy(n => n.ORDER_LINE_ID.GetValueOrDefault()).ToDictionary(
                n => n.Key,n => n.ToList());
        }

        /// <summary>
        /// 复核发货单信息
        /// </summary>
        /// <param name="result">发货单信息</param>
        public List<SyncResult> ReviewShippingOrder(PackageReviewResult result)
        {
            // Orders whose MODIFY_TIME is at or before this cutoff are treated as stale and
            // rejected below, so the window is ParamKeys.DURATION_MINUTES back from now.
            var until = Unity.UntilValue(
                  DateTimeHelper.Now.AddMinutes(-ParamKeys.DURATION_MINUTES));
            var invalidStatus=new[] { ShippingOrderStatus.D.GetDBStatus(),
                                  ShippingOrderStatus.X.GetDBStatus()
                                  ,ShippingOrderStatus.W.GetDBStatus()};
            var results=new List<SyncResult>();
            var orderData = Unity.GetDateTime();
            var shippingRelatedData=new CacheShippingOrderRelatedData(
                Unity.WorkId);
            using (shippingRelatedData)
            {
                var reivewProc=new ReviewProcessor(Unity);
                reivewProc.Process(new ReviewTaskData(result,orderData));
                results.Add(reivewProc.ProcessResult);
                var packingService=new ShippingPackingServiceNew(this);
                var processResult=new List<SyncResult>();
                processResult.Add(reivewProc.ProcessResult);
                var waveIds=new List<string>();
                try
                {
                    //检查发货单号,明细数量,复核数量是否存在
                    CheckShippingOrderDetailExist(result);
                    var shippingOrders = Unity.ShippingRepo.GetEntities(
                        n => result.ShippingOrderIds.Contains(
                            n.SHIPPING_ORDER_ID)).ToList();
                    // Any single order in the batch that is deleted, cancelled, closed or stale
                    // fails the whole review; nothing is partially reviewed.
                    if (shippingOrders.Any(
                        n => invalidStatus.Contains(n.STATUS)
                        || n.MODIFY_TIME <= until))
                    {
                        throw new MessageException(
                            "发货单[{0}]已被取消或关闭".FormatWith(
                            result.ShippingOrderId).R()
                            +",".R() + "请刷新后重试".R() +"!",
                            CarrierExceptionCode
                            .SHIPPING_ORDER_PICK_STATUS_FAILURE);
                    }
                    // MODIFY_TIME is stamped with the same timestamp passed to ReviewTaskData, so
                    // every order in this review carries one consistent time.
                    shippingOrders.ForEach(n => n.MODIFY_TIME = orderData);
                    shippingOrders.ForEach(
                        n => n.MODIFY_WHO = Unity.UserId);
                    // Must run before the wave ids are collected, because the rest of the review
                    // assumes all orders share at most one wave.
                    CheckShippingOrderIsInMultiWave(shippingOrders);
                    waveIds =shippingOrders.Where(
                        n=>StringHelper.IsNotEmpty(n.WAVE_ID)).Select(
                        n=>n.WAVE_ID).ToList();
                    //检查发货单后续状态是否完成
                    CheckShippingOrderAfterIsFinish(result.ShippingOrderId);
                    //获取发货单明细和拣货记录
                    var details = GetShippingDetailByIds(
                        result.ShippingOrderIds);
                    // Only lines whose status lies strictly between S and T are reviewed; lines at
                    // S or T or outside that range are left alone.
                    var processLineIds = GetProcessingIds(details);
                    // Lines with no pick record get no dictionary entry and are filtered out of
                    // processData below, so they are skipped rather than failing.
                    var pickGroups
                        = GetPickGroups(processLineIds);
                    //详细数据处理类
                    var detailProcessor =
                        new ShippingOrderReviewProcessor(Unity);
                    //设置预处理
                    detailProcessor.SetPreProcess(preProcess);
                    //优先拣货的记录以先上架先下架的方式扣减对应库位的数量
                    var processData =
                        details.Where(n => processLineIds.Contains(n.LINE_ID) && pickGroups.ContainsKey(n.LINE_ID))
                            .ToDictionary(n => n,
                                n => pickGroups[n.LINE_ID].ToDictionary(m => m, m => m.REVIEWED_QTY.GetValueOrDefault()));
                    // Holds the value returned by the last WaitResult; it is overwritten on each
                    // line and not read afterwards.
                    var tempData = 0.0M;
                    //包装处理类
                    var packProcessor =new ReviewPackProcessor(Unity);
                    //拣货复核的后续操作
                    foreach (var deal in processData)
                    {
                        // Each line gets its own processor list: the line-level review action
                        // first, then one pick action and one pick-data action per pick record,
                        // then a trailing log entry. The list is later run as one batch, so this
                        // order is the order of execution.
                        var processor = new List<IProcessor>() {
                            shippingRelatedData.Enqueue(new ShippingOrderDetailCacheTestData(result.ShippingOrderId,deal.Key.LINE_ID,
                           new ShippingOrderReviewActionNew(new ShippingDetailCache(detailProcessor.GenerateSource(
                               deal.Key.SHIPPING_ORDER_ID, new CarrierProcessData(result,new ShippingOrderOptions())
                               { Reviewed = true })), reivewProc))),
                            //添加复核的待处理数据
                            new ExtraProcessProcessor(
                                deal.Key.SHIPPING_ORDER_ID, deal.Key.LINE_ID,
                                n => result.ShippingOrderId.R() + "," + 
                                     "复核处理".R() + ","+"发货明细".R() + "ID[{0}]".FormatWith(deal.Key.LINE_ID).R() + "," +
                                     "订单数量")
                        };
                        // Two queued actions per pick record. The first is keyed by the pick's
                        // SERIAL_NO and the second by SHIPPING_ORDER_ID plus SEQ, so a pick with a
                        // null SEQ uses 0 (e.g. "A100" + 0 gives "A1000").
                        deal.Value.ForEach(n =>
                        {
                            processor.Add(shippingRelatedData.Enqueue(
                                new ShippingOrderDetailCacheTestData(
                                    result.ShippingOrderId,deal.Key.LINE_ID,
                                    new ShippingOrderPicksReviewAction(
                                        new ShippingDetailCache(
                                            detailProcessor.GenerateSource(
                                                deal.Key.SHIPPING_ORDER_ID,
                                                new CarrierProcessData(result,new ShippingOrderOptions())
                                                { Reviewed = true })), reivewProc),
                                    n.Key.SERIAL_NO)));
                            processor.Add(shippingRelatedData.Enqueue(
                                new ShippingOrderDetailCacheTestData(
                                    result.ShippingOrderId,deal.Key.LINE_ID,
                                    new ShippingOrderPicksDataReviewAction(
                                        new ShippingDetailCache(
                                            detailProcessor.GenerateSource(
                                                deal.Key.SHIPPING_ORDER_ID,
                                                new CarrierProcessData(result,new ShippingOrderOptions())
                                                { Reviewed = true }))),
                                    n.Key.SHIPPING_ORDER_ID +
                                    n.Key.SEQ.GetValueOrDefault())));
                        });
                        // Copied into a local so the log lambda refers to this iteration's entry.
                        var deal1 = deal;
                        processor.Add(
                            new ExtraProcessProcessor(
                                deal.Key.SHIPPING_ORDER_ID, deal.Key.LINE_ID,
                                m => "复核处理".R() + ",".R() + "发货明细".R() + "ID[{0}]".FormatWith(deal1.Key.LINE_ID).R() + "," + "拣货数量" + deal1.Value.Values.Sum()));

                        //WWMS2-10214 复核逻辑优化,将需要复核的数据一起添加到队列中，之后再循环进行发货单复核
                        if (!detailProcessor.Process(
                            new OrderProcessData<shipping_order_detail>(deal.Key.SHIPPING_ORDER_ID,
                                new CarrierProcessData(result,new ShippingOrderOptions(),1),
                                shippingRelatedData.Enqueue(
                                    new ShippingOrderDetailCacheTestData(
                                        result.ShippingOrderId,deal.Key.LINE_ID,
                                        new ConcurrentAction<decimal>(deal.Key.LINE_ID,
                                            new ConnutrentlyByDetailIdProcessor<decimal>(
                                                cancellationToken=>detailProcessor.BatchProcess(processor))))))))
                        {
                            // A false result from Process means the batch failed to queue or run;
                            // its stored exception is rethrown and caught by the outer handler,
                            // which discards all changes.
                            throw detailProcessor.Exception;
                        }

                        // Blocks for up to 60 000 ms (one minute) per line; on timeout the "复核超时"
                        // message is used.
                        tempData = shippingRelatedData.WaitResult(1000 * 60, "复核超时".R()+"!".R());
                        // The order id is passed as the skuId argument, so the message names the
                        // order twice. This only throws when the line's pick dictionary is empty.
                        CheckProcessDataExist(result.ShippingOrderId, result.ShippingOrderId, deal.Value);
                        // Packaging runs only when a carton number is given. Because it sits
                        // inside the loop, the pack processors are set once for each reviewed
                        // line.
                        if (StringHelper.IsNotEmpty(result.CartonNo))
                        {
                            //共用包裹处理
                            if (result.CommonUse)
                                packProcessor.SetExistPackProcessor(packingService);
                            //包材处理
                            if (result.Packings.Any())
                            {
                                packProcessor.SetNewPackProcessor(packingService, result);
                            }
                        }
                    }
                    // Order status is recomputed from the detail statuses after every line has
                    // been processed: C if all details are C, otherwise R.
                    CheckShippingOrderStatus(result);
                    // Collected again after processing so the wave cache in finally gets the final
                    // wave ids.
                    waveIds=shippingOrders.Where(
                        n=>StringHelper.IsNotEmpty(n.WAVE_ID)).Select(
                        n=>n.WAVE_ID).ToList();
                    var packingIds =new List<string>();
                    if (StringHelper.IsNotEmpty(result.CartonNo))
                    {
                        var packingOrder = packingService.PackingOrder.FirstOrDefault(n => n.SHIPPING_ORDER_ID == result.ShippingOrderId);
                        if (packingOrder != null)
                            packingIds = new List<string> { packingOrder.Id };
                    }
                    // Fire-and-forget: the wave notification is not awaited, so its failure does
                    // not roll back the review. It is sent before SaveChanges, so it can run even
                    // if the save later fails.
                    Task.Run(async () => await WaveConnect.Api(packingIds, ShippingOrderStatus.C.GetDBStatus(),PackComputeStatus.xjts.GetDBStatus(), Unity));
                    // A failure recorded by the review processor during queued work aborts the
                    // call before the save.
                    if(!reivewProc.ProcessResult.Success)
                        throw new MessageException(reivewProc.ProcessResult.Message,
                            CarrierExceptionCode.ORDER_WORK_ADDITION_DATA_WRITE_FAILURE);
                   
                    // Additional processing runs after the save and uses the data the detail
                    // processor recorded; an exception it returns is rethrown and so reaches the
                    // catch block.
                    Unity.SaveChanges();
                    //额外处理
                    var processException
                        =CarrierProcessor<shipping_order_detail>
                            .ProcessAdditionalProcess( shippingOrders,
                                additionalProcess,
                                pickAdditionalProcess,
                                detailProcessor.ProcessedData,
                                processResult, result);
                    if (processException !=null)
                    {
                        throw processException;
                    }
                 
                }
                catch (Exception ex)
                {
                    // Any failure discards tracked changes. The exception is wrapped into a
                    // carrier exception, so callers see a wrapped exception, not the original
                    // type.
                    Unity.DiscardChanges();
                    throw ex.WrapperCarrierException();
                }
                finally
                {
                    // Runs on both success and failure, so the wave-relation cache is updated even
                    // for a failed review, with the ids gathered so far (possibly an empty list).
                    GlobalCache.SetShippingOrderWaveRelationCache(
                        Unity.ClientId, waveIds);
                    // Explicit dispose inside the using block; the using will dispose the same
                    // object again on exit.
                    shippingRelatedData.Dispose();
                }
            }

            return results;
        }

        /// <summary>
        /// 获取待处理的发货明细Ids(只获取待复核的订单明细)
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        public List<decimal> GetProcessingIds(List<shipping_order_detail> details)
        {
            // Bounds are exclusive: a line at exactly S or exactly T is not returned. An empty
            // input gives an empty list.
            return details.Where(n => n.STATUS > ShippingOrderStatus.S.GetDBStatus()
                    && n.STATUS < ShippingOrderStatus.T.GetDBStatus()).Select(n => n.LINE_ID)
                .ToList();
        }

        /// <summary>
        /// 根据明细状态更新发货单状态(C,R)
        /// </summary>
        /// <param name="result">发货单信息</param>
        private void CheckShippingOrderStatus(PackageReviewResult 
            result)

        {
            // Each order is judged on its own. An order with no C-status detail, or with mixed
            // statuses, becomes R.
            result.ShippingOrderIds.ForEach(a =>
            {
                var details = GetShippingDetails(a);
                if (details.All(x => x.STATUS == ShippingOrderStatus.C.GetDBStatus()))
                    UpdateShippingOrderStatus(a,ShippingOrderStatus.C);
                else
                    UpdateShippingOrderStatus(a,ShippingOrderStatus.R);
            });
        }

        /// <summary>
        /// 检验发货单复核数量和订单数量是否一致(用于批量复核)
        /// </summary>
        /// <param name="result">复核结果</param>
        private void CheckDetailOrderAndReviewQty(PackageReviewResult result)
        {
            result.SkuInfos.ForEach(a =>
            {
                var detail = GetSkuQuery(result.ShippingOrderId, a.SkuId, true);
                // REVIEWED_QTY and ORDER_QTY sums may be null; with a null sum the comparison is
                // false and no error is thrown. Example: reviewed 12 against ordered 10 gives 2,
                // which throws.
                var val = detail.Sum(b => b.REVIEWED_QTY) - detail.Sum(b => b.ORDER_QTY);
                if (val > 0)
                {
                    throw new MsgException( "复核数量不能超过订单数量".R());
                }
            });

        }

        /// <summary>
        /// 检查发货单号、货品ID、头端货品ID、SKU数量、包裹信息
        /// </summary>
        /// <param name="result">复核结果</param>
        private void CheckShippingOrderDetailExist(PackageReviewResult result)
        {
            CheckShippingOrderExist(result.ShippingOrderId);
            CheckSkuExistInShippingOrder(result.ShippingOrderId, result.SkuId);
       
        }
        /// <summary>
        /// 检查发货单是否存在
        /// </summary>
        /// <param name="shippingOrderId"></param>
        private void CheckShippingOrderExist(string shippingOrderId)
        {
                if (StringHelper.IsEmpty(shippingOrderId))
                throw new MessageException("发货单号不能为空".R(),
                   CarrierExceptionCode.SHIPPING_ORDER_NO_IS_EMPTY);
                CheckEntityExist<shipping_order>(n=>n.SHIPPING_ORDER_ID==shippingOrderId,shippingOrderId);
        }
        /// <summary>
        /// 检查发货单中货品是否存在
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="skuId"></param>
        private void CheckSkuExistInShippingOrder(string shippingOrderId, string skuId)
        {
            // Lines in status X or D are excluded, so an order whose lines are all cancelled or
            // deleted is reported as having no unreviewed lines.
            var shippingOrderDetail = Unity.ShippingOrderDetailRepo.GetEntities(n => n.SHIPPING_ORDER_ID == 
            shippingOrderId && n.STATUS != ShippingOrderStatus.X.GetDBStatus()&& n.STATUS != ShippingOrderStatus.D.GetDBStatus()).ToList();
            if (!shippingOrderDetail.Any())
            {
                throw new MessageException($"{shippingOrderId}," + 
                                           "发货单中无未复核明细".R(),
                    CarrierExceptionCode.EXTERNAL_ORDER_CODE_IS_EMPTY);
            }

            var skuIdMatches = true;
            var internalSkuCodeMatches = true;
            var upcCodeMatches = true;
            // The given sku id may match SKU_ID, INTERNAL_SKU_CODE or UPC_CODE on any remaining
            // line. Empty codes never match, so an empty skuId cannot pass through an empty
            // column.
            foreach (var detail in shippingOrderDetail)
            {
                skuIdMatches = StringHelper.IsEmpty(detail.SKU_ID) ? false : (detail.SKU_ID == skuId);
                internalSkuCodeMatches = StringHelper.IsEmpty(detail.INTERNAL_SKU_CODE) ? false : (detail.INTERNAL_SKU_CODE == skuId);
                upcCodeMatches = StringHelper.IsEmpty(detail.UPC_CODE) ? false : (detail.UPC_CODE==skuId);

                if (skuIdMatches || internalSkuCodeMatches|| upcCodeMatches)
                {
                    return;
                }
            }
            // Reached only when no remaining line matches by any of the three codes.
            throw new MessageException($" [{shippingOrderId}," + 
                                       "货品".R() + $"[{skuId}]" + "不存在".R() +"]"+"于发货单中".R() ,
                CarrierExceptionCode.EXTERNAL_ORDER_CODE_IS_EMPTY);

        }

        /// <summary>
        /// 根据复核数量计算发货单状态
        /// </summary>
        /// <param name="result"></param>
        private void CheckReverseStatus(PackageReviewResult result)
        {
            CheckShippingOrderExist(result.ShippingOrderId);
            CheckSkuExistInShippingOrder(result.ShippingOrderId, result.SkuId);
            // Quantities are summed across all lines of the sku, matched by SKU_ID, then UPC_CODE,
            // then INTERNAL_SKU_CODE.
            var sku = GetSkuQuery(result.ShippingOrderId, result.SkuId, false).ToList();
            var orderQty = sku.Sum(n => n.ORDER_QTY);
            // Over-reviewed: Qty becomes the negative excess and Reviewed becomes false. Example:
            // ordered 10, reviewed 13 gives Qty -3.
            if (sku.Sum(n => n.REVIEWED_QTY) > orderQty)
            {
                result.Reviewed = false;
                result.Qty = -(sku.Sum(n => n.REVIEWED_QTY) - orderQty) ?? 0;
            }

            // Under-reviewed: Qty becomes the remaining amount and Reviewed becomes true. Example:
            // ordered 10, reviewed 7 gives Qty 3. When the sums are equal neither branch runs and
            // result is left unchanged.
            if (sku.Sum(n => n.REVIEWED_QTY) < orderQty)
            {
                result.Reviewed = true;
                result.Qty = orderQty - sku.Sum(n => n.REVIEWED_QTY) ?? 0;
            }
        }

       
        #region 忽略拣货
        /// <summary>
        /// 忽略拣货
        /// </summary>
        /// <param name="info">外部对象</param>
        public void  IgnorePickingWithFeedBack(CarrierProcessData info)
        {
           
            //添加业务日志
            if (info.AllLog != null)
                AddOrderActionLog(info.AllLog);
            if (info.OrderLog != null)
                AddOrderActionLog(info.OrderLog);
            //回传
            PushToCarrier(info);
            //复核/备货数量回写

            var bizOrderIsEnable = info.OrderIsEnable;
            // info.AllLog is dereferenced here even though it is null-checked above, so it must be
            // non-null when this method is called.
            ClearRelatedData(info.AllLog.OrderNo, true,
                bizOrderIsEnable, info.AutoIntercept);
            // The save happens before the carrier feedback response is sent.
            Unity.SaveChanges();
            CarrierInterfaceFeedBack.Response(info, CarrierExceptionCode.OK);
        }
        #endregion
        /// <summary>
        /// 检查完成发货单明细以后的单据是否完成
        /// </summary>
        /// <param name="shippingOrderId"></param>
        private void CheckShippingOrderAfterIsFinish(string shippingOrderId)
        {
            // An order that already has a completed-review action with ACTION_FLAG "1" blocks any
            // further review.
            var exitOrder = GetEntity<shipping_order_action>(
                n => n.SHIPPING_ORDER_ID == shippingOrderId &&
                     n.ACTION_CODE == OrderOperation.FinisheReviewed&&n.ACTION_FLAG=="1");
            if (exitOrder != null)
            {
                throw new MessageException(
                    "发货单[{0}]已经执行完成复核操作,不能继续操作".FormatWith(
                        shippingOrderId).R(),
                    CarrierExceptionCode.SHIPPING_ORDER_FINISH_NOT_OPERTAION);
            }
        }

        /// <summary>
        /// 批量复核
        /// </summary>
        /// <param name="result">包裹复核结果</param>
        public SyncResult BachReviewShippingOrder(PackageReviewResult result)
        {
            CheckShippingOrderExist(result.ShippingOrderId);
            // The sku lookup throws if the given sku is not on the order; its result is not used
            // afterwards.
            var sku = GetSkuQuery(result.ShippingOrderId, result.SkuId, false).ToList();
            CheckDetailOrderAndReviewQty(result);

            var processData
                = new CarrierProcessData(result, new ShippingOrderOptions());
            //添加业务日志
            if (processData.AllLog != null)
                AddOrderActionLog(processData.AllLog);
            if (processData.OrderLog != null)
                AddOrderActionLog(processData.OrderLog);
            PackageReviewResult results=new PackageReviewResult();
            var that = this;
            results.ShippingOrderIds = result.ShippingOrderIds;
            // Pending log changes are saved inside the wrap context's transaction before the batch
            // work begins.
            Unity.SaveChangesWrap(
                () => UnitOfWorkWrap.Context.Database
                    .UseTransaction(that.UnitOfWorkWrap.Context));
            // The request itself is passed on, so ShippingOrderId, SkuInfos and CartonNo reach
            // the implementation.
            results=ImplementBachReviewShippingOrder(result);
            return results.Result;
        }
        private PackageReviewResult ImplementBachReviewShippingOrder(PackageReviewResult result)
        {
            var shippingOrderDetail = GetShippingOrderDetailList(result.ShippingOrderId);
            // Without explicit sku info, every sku is reviewed for its full remaining quantity
            // (ORDER_QTY - REVIEWED_QTY).
            if (result.SkuInfos == null || result.SkuInfos.Count == 0)
            
                result.SkuInfos = GetSkuInfosByShippingOrderId(result.ShippingOrderId);
         
             var packingService = new ShippingPackingServiceNew(this);
            // Replaces the sku list with per-package entries. A sku with no matching packing
            // detail drops out, so no packages means an empty list and no quantity updates.
            result.SkuInfos = AddSubPackage(result.SkuInfos, packingService.PackingOrder);
            
            var orderData = Unity.GetDateTime();
            using (var shippingRelatedData = new CacheShippingOrderRelatedData(Unity.WorkId))
            {
                foreach (var d in result.SkuInfos)
                {
                    var updateData = GetSkuQuery(result.ShippingOrderId, d.SkuId, false).ToList();
                    // ReviewQty is added across the matching lines, filling each up to its order
                    // quantity; any remainder goes to the last line.
                    var remain = Convert.ToDecimal(d.ReviewQty);
                    foreach (var a in updateData)
                    {
                        var add = a == updateData.Last() ? remain : Math.Min(remain, Math.Max(0, Convert.ToDecimal(a.ORDER_QTY) - Convert.ToDecimal(a.REVIEWED_QTY)));
                        a.REVIEWED_QTY = Convert.ToDecimal(a.REVIEWED_QTY) + add;
                        remain -= add;
                    }
                }
                var processData = new CarrierProcessData(result, new ShippingOrderOptions());
                CarrierProcessor<shipping_order_detail>.CheckDetailsStatus(
                    processData, shippingOrderDetail.ToList());
                var reviewProcess=new ReviewProcessor(Unity);
                reviewProcess.Process(new ReviewTaskData(result,orderData));
                var detailProcessor = new ShippingOrderReviewProcessor(Unity);
                detailProcessor.SetPreProcess(preProcess);
                var details = GetShippingDetailByIds(result.ShippingOrderIds);
                // The lower bound here is I, not S as in GetProcessingIds, so batch review also
                // takes lines in earlier statuses. Both bounds are exclusive.
                var processLineIds = details.Where(n => n.STATUS > ShippingOrderStatus.I.GetDBStatus()
                    && n.STATUS < ShippingOrderStatus.T.GetDBStatus()).Select(n => n.LINE_ID).ToList();
                var pickGroups = Unity.PickRepo.GetEntities(
                        n => processLineIds.Contains(n.ORDER_LINE_ID.GetValueOrDefault()))
                    .GroupBy(n => n.ORDER_LINE_ID.GetValueOrDefault()).ToDictionary(
                        n => n.Key,
                        n => n.ToList());
                var detailPickReviewedQtys =
                    details.Where(n => processLineIds.Contains(n.LINE_ID) && pickGroups.ContainsKey(n.LINE_ID))
                        .ToDictionary(n => n,
                            n => pickGroups[n.LINE_ID].ToDictionary(m => m, m =>
                                m.REVIEWED_QTY.GetValueOrDefault()));
                var tempData = 0.0M;
                foreach (var deal in detailPickReviewedQtys)
                {
                    var processor = new List<IProcessor>() {
                        shippingRelatedData.Enqueue(new ShippingOrderDetailCacheTestData(result.ShippingOrderId,deal.Key.LINE_ID,
                       new ShippingOrderReviewActionNew(new ShippingDetailCache(detailProcessor.GenerateSource
                               (deal.Key.SHIPPING_ORDER_ID, new CarrierProcessData(result, new ShippingOrderOptions())
                               { Reviewed = true })), reviewProcess))),
                    };
                    deal.Value.ForEach(n =>
                    {
                        processor.Add(shippingRelatedData.Enqueue(new ShippingOrderDetailCacheTestData(result.ShippingOrderId,deal.Key.LINE_ID,
                            new ShippingOrderPicksReviewAction(
                                new ShippingDetailCache(detailProcessor.GenerateSource(
                                    deal.Key.SHIPPING_ORDER_ID,
                                    new CarrierProcessData(result, new ShippingOrderOptions())
                                    { Reviewed = true })), reviewProcess), n.Key.SERIAL_NO)));
                        processor.Add(shippingRelatedData.Enqueue(new ShippingOrderDetailCacheTestData(result.ShippingOrderId,deal.Key.LINE_ID,
                            new ShippingOrderPicksDataReviewAction(
                                new ShippingDetailCache(detailProcessor.GenerateSource(
                                    deal.Key.SHIPPING_ORDER_ID,
                                    new CarrierProcessData(result, new ShippingOrderOptions())
                                    { Reviewed = true }))),
                                    n.Key.SHIPPING_ORDER_ID+ n.Key.SEQ.GetValueOrDefault())));
                    });
                    var deal1 = deal;
                    processor.Add(new ExtraProcessProcessor(result.ShippingOrderId, deal.Key.LINE_ID,
                        i => "复核处理".R() + "发货明细".R() + "ID:[{0}]".FormatWith(deal1.Key.LINE_ID).R() + "输入复核数量:" + deal1.Value.Values.Sum()));
                    if (!detailProcessor.Process(new OrderProcessData<shipping_order_detail>(result.ShippingOrderId, 
                        new CarrierProcessData(result, new ShippingOrderOptions(), 1), shippingRelatedData.Enqueue(new ShippingOrderDetailCacheTestData(result.ShippingOrderId,deal.Key.LINE_ID,
                              new ConcurrentAction<decimal>(deal.Key.LINE_ID, new ConnutrentlyByDetailIdProcessor<decimal>(
                                  cancellationToken => detailProcessor.BatchProcess(processor))))))))
                    {
                        throw detailProcessor.Exception;
                    }
                    tempData = shippingRelatedData.WaitResult(1000 * 60, "复核超时".R());
                    CheckProcessDataExist(
                        result.ShippingOrderId,
                        result.ShippingOrderId, deal.Value);
                }
                if (StringHelper.IsNotEmpty(result.CartonNo))
                {
                    var packProcessor = new ReviewPackProcessor(Unity);
                    if (result.Packings.Any())
                    {
                        var paking = packingService.PackingOrder.Where(n => n.SHIPPING_ORDER_ID == result.ShippingOrderId).FirstOrDefault();
                        // A new package is created only when the order has no packing record yet,
                        // and it uses the first package's id.
                        if (paking == null)
                        {
                            result.ShippingPackingId = result.Packings[0].ShippingPackingId;
                            packProcessor.SetNewPackProcessor(packingService, result);
                        }
                    }
                }
                // Each detail gets a fresh result and logger. StartTime is shifted back by LINE_ID
                // ticks, so logs from one batch get distinct start times (e.g. line 5 is 5 ticks
                // earlier).
                details.ForEach(deal =>
                {
                    reviewProcess.ProcessResult = new SyncResult();
                    reviewProcess.Logger = new WmsSocketClientLoggerNew(orderData);
                    reviewProcess.Logger.CarrierLog = new CarrierLog
                    {
                        CarrierProcess = $"{CarrierProcessNode.WCSToWMS}-{reviewProcess.GetType().Name}",
                        ShippingOrderId = new[] { deal.SHIPPING_ORDER_ID },
                        Nodes = { CarrierProcessNode.WmsSent },
                        StartTime = orderData.AddTicks(-(long)deal.LINE_ID)
                    };
                    reviewProcess.Process(deal);
                    if (!reviewProcess.ProcessResult.Success)
                    {
                        throw new MessageException(reviewProcess.ProcessResult.Message,
                        CarrierExceptionCode.ORDER_WORK_ADDITION_DATA_WRITE_FAILURE);
                    }
                });
                
                CheckShippingOrderStatus(result);
                if (StringHelper.IsNotEmpty(result.CartonNo))
                {
                    var packingIds = new List<string>();
                    var packingOrder = packingService.PackingOrder.FirstOrDefault(n => n.SHIPPING_ORDER_ID == result.ShippingOrderId);
                    if (packingOrder != null)
                        packingIds = new List<string> { packingOrder.Id };
                    Task.Run(async () => await WaveConnect.Api(packingIds, ShippingOrderStatus.C.GetDBStatus(), PackComputeStatus.xjts.GetDBStatus(), Unity));
                }

                // Unlike ReviewShippingOrder, there is no catch here that discards changes; an
                // exception leaves the tracked changes unsaved in the context.
                Unity.SaveChanges();
                result.Result = detailProcessor.ProcessResult;
                return result;
            }
        }
        #region 发货单复核发送
        /// <summary>
        /// 发货单复核发送
        /// </summary>
        /// <param name="carrierProcessData">复核发送对象</param>
        public PackageReviewResult ReviewShippingOrderFeedback(CarrierProcessData carrierProcessData)
        {
            return ReviewDbCheck(carrierProcessData);
        }



        #endregion

        #region 发货单复核
        /// <summary>
        /// 发货单复核
        /// </summary>
        /// <param name="reviewOrderModels">复核对象列表</param>
        /// <param name="options">复核选项</param>
        /// <returns></returns>
        public List<ReviewOrderModel> ReviewShippingOrder(List<ReviewOrderModel> reviewOrderModels,
            ShippingOrderReviewOptions options)
        {
            //通过 ShippingOrderId 分组
            var reviewGroup = reviewOrderModels.GroupBy(
                n => n.Shipping_Order_Id).ToList();

            //封装传输对象列表
            var dtoList = LoadDataProvide.LoadPackageReviewResults(reviewGroup, options.ReviewType);

            //循环处理
            dtoList.ForEach(action: a =>
            {
                // The data is built but not used, so this method returns the input list unchanged.
                CarrierProcessData carrierProcessData = new CarrierProcessData(a, options);
            });

            return reviewOrderModels;
        }

        /// <summary>
        /// 检查发货单是否存在多个波次
        /// </summary>
        /// <param name="shippingOrders"></param>
        public void CheckShippingOrderIsInMultiWave(List<shipping_order> shippingOrders)
        {
            // A null WAVE_ID counts as a distinct value, so a mix of waved and unwaved orders is
            // also rejected.
            var waveIds = shippingOrders.Select(n => n.WAVE_ID).Distinct().ToList();
            if (waveIds.Count > 1)
            {
                var msg = "发货单[{0}]".FormatWith(
                        string.Join(",".R(), shippingOrders.Select(n => n.SHIPPING_ORDER_ID))).R()
                    + "中".R() 
                    + "订单所包含的波次数量大于1,无法复核".R()+"!".R();
                throw new MessageException(msg,
                    CarrierExceptionCode.SHIPPING_ORDER_NO_REVIEWD_NOT_EXIST);
            }
        }   
        #endregion
        /// <summary>
        /// 包裹复核
        /// </summary>
        /// <param name="isInterface">是否对sku数量完全复核(true 复核数量为订单数量，false 数量按照前端传递数量)</param>
        /// <param name="orderReviewInfo">传入复核信息</param>
        /// <param name="options"></param>
        /// <returns></returns>
        public List<OrderReviewInfo> Review(bool isInterface, OrderReviewInfo orderReviewInfo,ShippingOrderReviewOptions options)
        {
            var results = new List<OrderReviewInfo>();
            var orderData = Unity.GetDateTime();
            var shippingRelatedData = new CacheShippingOrderRelatedData(
                Unity.WorkId);
            using(shippingRelatedData)
            {
                var reivewProc = new ReviewProcessor(Unity);
                reivewProc.Process(new ReviewTaskData(new PackageReviewResult(orderReviewInfo), orderData));
                results.Add(orderReviewInfo);
                var packingService =new ShippingPackingServiceNew(this);
                //默认sku数量
                var skuInfos = GetSkuInfosByShippingOrderId(orderReviewInfo.ShippingOrderId);
                var skuQtyDict = new Dictionary<string, decimal>();
                //检查发货单是否存在
                CheckShippingOrderExist(orderReviewInfo.ShippingOrderId);
                //检查sku是否存在以及数量
               
                if (isInterface)
                {
                    // The interface path requires sku info; the non-interface path turns it into a
                    // map, which throws if a SkuId appears twice.
                    if (orderReviewInfo.SkuInfos.IsEmpty())
                        throw new MsgException("数量不能为空".R());
                }
                else
                    skuQtyDict = orderReviewInfo.SkuInfos.ToDictionary(
                    s => s.SkuId, s => s.ReviewQty);
                if (orderReviewInfo.SkuId.IsNotEmpty())
                    CheckSkuExistInShippingOrder(
                        orderReviewInfo.ShippingOrderId,
                        orderReviewInfo.SkuId);
                var result = false;
                var shippingOrderDetail = GetShippingOrderDetailList(
                    orderReviewInfo.ShippingOrderId);
                //首次进入复核时 发货单为【已分配，新建，发布】根据条件生成需求参数
                //展示批次号，锁定保质期用
                if (orderReviewInfo.ShippingOrderId.IsNotEmpty())
                {
                    foreach (var sku in skuInfos)
                    {
                        var reviewSkuInfo = new ReviewSkuInfo(sku);
                        results.First().Skus.Add(reviewSkuInfo);
                    }
                }

                var detailProcessor = new ShippingOrderReviewProcessor(Unity);
                PackageReviewResult packageReviewResult = new PackageReviewResult();
                var packProcessor = new ReviewPackProcessor(Unity);

                var pushResult = reivewProc.PushDispatch(shippingOrderDetail.ToList(), orderReviewInfo.ShippingOrderId).FirstOrDefault();
                // Packing ids and the wave notification are handled only when dispatch did not end
                // in a router exception. FirstOrDefault with no push results would make pushResult
                // null.
                if (pushResult.handleException.Type != ExceptionType.RouterException)
                {
                    var packingIds = new List<string>();
                    if (StringHelper.IsNotEmpty(orderReviewInfo.CartonNo))
                    {
                        var packingOrder = packingService.PackingOrder.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderReviewInfo.ShippingOrderId);
                        if (packingOrder != null)
                            packingIds = new List<string> { packingOrder.Id };
                        else
                        {
                            if (packProcessor != null)
                            {
                                if (NoPackNoReview.No())
                                {
                                    if (packProcessor.PackProcessor != null)
                                        packProcessor.PackProcessor.CheckRelatedData(packageReviewResult, ProcessEntryPoint.Review);
                                }
                            }

                            // With no existing packing record, the packing order id from the
                            // dispatch result is used.
                            packingIds.Add(pushResult.data.packingOrderId);
                        }
                    }
                    Task.Run(async () => await WaveConnect.Api(packingIds, ShippingOrderStatus.C.GetDBStatus(), PackComputeStatus.xjts.GetDBStatus(), Unity));
                }
                
              
                // result follows the review processor's outcome; on failure this throws and the
                // code after it does not run.
                result = reivewProc.ProcessResult.Success;
                if (!result)
                    throw new MessageException(detailProcessor.ProcessResult.Message,
                        detailProcessor.ProcessResult.MessageCode);
                CheckShippingOrderStatus(packageReviewResult);
                if (StringHelper.IsEmpty(orderReviewInfo.CartonNo))
                {
                    var packingOrders = packingService.PackingOrder.Where(
                        n => n.SHIPPING_ORDER_ID ==
                            orderReviewInfo.ShippingOrderId).ToList();
                    if (packingOrders.Any())
                        results.First().CarrierNo = packingOrders.First().CARRIER_NO;
                }

                if (StringHelper.IsNotEmpty(orderReviewInfo.CartonNo))
                {
                    var packingOrder = packingService.PackingOrder.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderReviewInfo.ShippingOrderId);
                    if (packingOrder != null)
                        results.First().CarrierNo = packingOrder.CARRIER_NO;
                }
                    
                return results;
            }
        }

        /// <summary>
        /// 添加子包裹信息
        /// </summary>
        /// <param name="skus"></param>
        /// <param name="packingOrders"></param>
        internal List<OrderReviewSkuInfo> AddSubPackage(
            List<OrderReviewSkuInfo> skus, List<shipping_packing> packingOrders)
        {
            var packingService = new ShippingPackingServiceNew(this);
            // Every sku is paired with every packing order. Each packing order's SERIAL_NOS is
            // split on ";" and duplicate serials would throw in ToDictionary. Matching is by
            // SKU_ID or INTERNAL_SKU_CODE, not UPC_CODE.
            var groups = from sku in skus
                         from p in packingOrders
                         let requestInfo = new OrderReviewSkuInfo(sku)
                         let serialDics = p.SERIAL_NOS.Split(
                             new[] { ";" },
                             StringSplitOptions.RemoveEmptyEntries).ToDictionary(
                             s => s, s => packingService.PackingDetail)
                         from cic in serialDics.Where(
                                 w => w.Value.SKU_ID == sku.SkuId || w.Value.INTERNAL_SKU_CODE == sku.SkuId)
                             .Select(w => w.Value)
                         group new
                         {
                             ShippingPackingId = p.Id,
                             RequestInfo = requestInfo,
                             PackInfo = cic
                         } by new
                         {
                             requestInfo.SkuId,
                             p.Id
                         }
                         into g
                         select g;
            return groups.Select(g =>
            {
                // Example: two matching entries of 3 and 2 give ReviewQty 5 for that sku and
                // package. The shared request copy is also overwritten.
                var sum = g.Sum(info => info.PackInfo.QTY);
                g.Select(s => s.RequestInfo).First().ReviewQty = sum;

                return new OrderReviewSkuInfo(g.Select(s => s.RequestInfo).First())
                {
                    ShippingPackingId = g.First().ShippingPackingId,
                    ReviewQty = sum
                };
            }).ToList();

        }

        /// <summary>
        /// 获取发货单s
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        private List<OrderReviewSkuInfo> GetSkuInfosByShippingOrderId(
             string shippingOrderId)
        {
            var skus = GetSkuInfosByShippingOrderIds(
                new[] { shippingOrderId }).Select(n =>
            {
                n.ReviewQty = n.SkuQty;
                return n;
            }).ToList();
            return skus;
        }

        /// <summary>
        /// 获取发货单sku信息集合
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <returns></returns>
        public List<OrderReviewSkuInfo> GetSkuInfosByShippingOrderIds(
            IEnumerable<string> shippingOrderIds)
        {
            // Avoids enumerating the input a second time when it is already an array.
            var orderIds = shippingOrderIds as string[] ??
                           shippingOrderIds.ToArray();
            var query = (from n in GetEntities<shipping_order_detail>(
                         n => orderIds.Contains(n.SHIPPING_ORDER_ID) &&
                         n.STATUS !=
                         ShippingOrderStatus.X.GetDBStatus()).ToList()
                         let skuId = StringHelper.IsNotEmpty(n.SKU_ID) ? n.SKU_ID
                             : (StringHelper.IsNotEmpty(n.INTERNAL_SKU_CODE) ? n.INTERNAL_SKU_CODE : n.UPC_CODE)
                         group n by new { n.SHIPPING_ORDER_ID, skuId }
                into g
                         select new OrderReviewSkuInfo
                         {
                             SkuId = g.Key.skuId,
                             ShippingOrderId = g.Key.SHIPPING_ORDER_ID,
                             SkuQty = g.Sum(n => n.ORDER_QTY - n.REVIEWED_QTY),
                             ReviewQty = g.Sum(n => n.ORDER_QTY - n.REVIEWED_QTY)
                         }).ToList();
            return query;
        }

        /// <summary>
        /// 获取发货单明细
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        public List<shipping_order_detail>
            GetShippingOrderDetailList(string shippingOrderId)
        {
            var query = GetEntities<shipping_order_detail>(
                n => n.SHIPPING_ORDER_ID == shippingOrderId &&
                     n.STATUS != ShippingOrderStatus.X.GetDBStatus())
                .ToList();
            // Throws when nothing is left, so every caller fails on an order with only X lines.
            if (query.Count == 0)
            {
                throw new MessageException(
                $"{shippingOrderId}" + "," + "发货单中无未复核明细".R(),
                    CarrierExceptionCode.EXTERNAL_ORDER_CODE_IS_EMPTY);
            }
            return query;
        }

        /// <summary>
        /// 获取发货明细中指定货品
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="skuId"></param>
        /// <param name="isSerial">为true时不检查结果是否为空</param>
        /// <returns></returns>
        public IQueryable<shipping_order_detail>
            GetSkuQuery(string shippingOrderId, string skuId, bool isSerial)
        {
            // Match priority: SKU_ID first, then UPC_CODE only if nothing matched, then
            // INTERNAL_SKU_CODE. Each fallback reloads the details from the store.
            var query = GetShippingOrderDetailList(shippingOrderId).AsQueryable().Where(q => q.SKU_ID == skuId);
            if (!query.Any())
            {
                query = GetShippingOrderDetailList(shippingOrderId).AsQueryable()
                    .Where(q => q.UPC_CODE == skuId);
            }
            if (!query.Any())
            {
                query = GetShippingOrderDetailList(shippingOrderId).AsQueryable()
                    .Where(q => q.INTERNAL_SKU_CODE == skuId);
            }
            // In serial mode an empty result is returned without an error.
            if (isSerial)
                return query;
            if (query.Count() == 0)
            {
                throw new MessageException(
                    shippingOrderId + "," + "发货明细中据此数据的SKU_ID".R() +
                    ",INTERNAL_SKU_CODE" + ",UPC_CODE" + "都为空或不存在,无法进行复核,请联系客服人员".R(),
                    CarrierExceptionCode.SHIPPING_ORDER_ID_OR_SKU_CODE_FAILURE);
            }
            return query;

        }

        #region 拣货数量

        /// <summary>
        /// 查询拣货记录(复核数量小于订单数量的明细)
        /// </summary>
        /// <param name="shippingId">发货单Id</param>
        /// <param name="skuId">sku代码</param>
        /// <param name="undone">是否已经拣货</param>
        /// <returns></returns>
        public IQueryable<shipping_pick_detail>
           GetPickQuery(string shippingId, string skuId, bool? undone)
        {
            // Only lines that are not yet fully reviewed are used, matched by SKU_ID alone; the
            // undone parameter is not used.
            var detailId =
               GetShippingOrderDetailList(shippingId)
                   .Where(n => n.ORDER_QTY > n.REVIEWED_QTY && n.SKU_ID == skuId)
                       .Select(n => n.LINE_ID)
                          .ToList();

            return Unity.PickRepo.GetEntities(
                n => n.SHIPPING_ORDER_ID == shippingId &&
                     n.SKU_ID == skuId && n.BATCH_NO != "7" &&
                n.BATCH_NO != "8" && detailId.Contains(n.ORDER_LINE_ID.GetValueOrDefault()));
        }
        #endregion
#endif
    }
}
