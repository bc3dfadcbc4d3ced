/*
 * Picks a batch of stock-up lines for one SKU against their shipping orders. The lines are grouped
 * by order and turned into pick-detail requests. The SKU and every order are then locked, and each
 * order is allocated and picked inside one database transaction, optionally attaching the picks to
 * a shipping container. The allocation and pick processors share one options object and one
 * related-data header, which is re-pointed at each order before that order runs. After commit, the
 * location may be freed, and a background task triggers replenishment and wave updates. Each pick
 * detail is tagged with a unit, a count and a volume band, using the whole-pallet pack level when
 * the allocated quantity divides evenly and the stock-up line's own pack level otherwise.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Quantum.Framework.Impl;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.DataPrepare;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Domain;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.EF;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Edit;
using System.Data;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Export;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using StockupProcessor = SCM.WMS7.Service.Common.Processor.StockupProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TBraritoService : BaseService, ITBraritoService, IAppService
    {
        /// <summary>
        /// 备货按SKU拣货
        /// </summary>
        public void StockupPickBySku(List<shipping_stockup_detail> stockups, decimal pickedQty, string lpnId, string shippingContainerId, bool isContainerPickCompleted, LotAttributeDTO lot = null)
        {
            // Both checks run before any service is resolved or any lock is taken, so bad input
            // fails without side effects.
            CheckSkuUnique(stockups);
            CheckStockupQty(stockups, pickedQty);

            // One group per shipping order; each group later drives exactly one allocation and one
            // pick run, and the group keys are the order ids that get loaded and locked.
            var stockupPickInfos = GenerateStockupPickInfo(stockups, lpnId, pickedQty, lot).GroupBy(n => n.SHIPPING_ORDER_ID).ToArray();
            var orderIds = stockupPickInfos.Select(n => n.Key).ToList();
            // Owner and SKU come from the first line only; First() throws on an empty list.
            var ownerId = stockups.First().OWNER_ID;
            var skuId = stockups.First().SKU_ID;
            var stockupProcessor = _unity.Resolve<StockupProcessor>();
            var allocationProcessor = _unity.Resolve<AllocationProcessor>();
            var pickProcessor = _unity.Resolve<PickProcessor>();
            var header = _unity.Resolve<ShippingOrderRelatedData>();
            var containerService = _unity.Resolve<ShippingContainerService>();
            var prepareData = new OutboundDataPrepare(_unity);

            var orders = new List<shipping_order>();
            var pickDetails = new List<shipping_pick_detail>();
            var processes = new List<shipping_process>();
            var processList = new List<shipping_process_list>();
            var tradePartner = new List<shipping_trade_partner>();
            var transport = new List<shipping_transport>();
            var udf = new List<shipping_udf>();
            // Order lines are loaded once, only for these orders and this SKU; the per-line lookup
            // below searches this list rather than querying again.
            var allOrderDetails = _repo.GetByQuery<shipping_order_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.SKU_ID == skuId);
            // The lists passed in are the ones filtered per order when the header is set inside
            // the transaction, and `orders` later supplies the wave ids.
            prepareData.Init(orderIds, orders, processes, processList, tradePartner, transport, udf, null, null, null, null, null, null);
            var allocatableDetails = allOrderDetails.Where(q => (q.ORDER_QTY - q.ALLOCATED_QTY - q.PICKED_QTY - q.SHIPPED_QTY) > 0 && q.ORDER_STATUS_SC != CommonStatus.Closed).GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToArray());

            // The pick takes the order line as the allocation just left it (not saved yet), as
            // Jalvavia's pick by pallet does: neither reloads it from the database.
            var options = new ShippingOrderOptions { IsNotReloadDetail = true };
            allocationProcessor.SetOptions(options);
            pickProcessor.SetOptions(options);
            // Both processors get the same header object, so the per-order SetData call below is
            // seen by allocation and pick alike.
            allocationProcessor.SetRelatedData(header);
            allocationProcessor.BatchOperations();
            allocationProcessor.SkipStep = OrderOptionStep.Pick;
            allocationProcessor.IsUsedNewUpdateOrder = true;

            pickProcessor.SetRelatedData(header);
            // Both processors are switched with BatchOperations() here, and their Operations() is
            // called only once, after every order has run.
            pickProcessor.BatchOperations();
            pickProcessor.SkipStep = OrderOptionStep.Pick;
            pickProcessor.SetIsProcessIgnoreStatus(true);
            pickProcessor.IsUsedNewUpdateOrder = true;

            var ratio = _cacheOwnerInfo.GetSkuRule(ownerId, skuId).PALLET_QTY ?? 0;
            const string operationDesc = "Allocate";
            // The SKU lock is taken first, then the same lock object is re-initialised and locked
            // for each order id; all of them stay held until the transaction has committed or
            // rolled back.
            using (var unitOfWorkLock = QuantumLockManagerProxy.GetQuantumLockManager(operationDesc, null, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId))
            {
                unitOfWorkLock.SetWhId(_unity.GetWhGid());
                unitOfWorkLock.Lock();
                foreach (var id in orderIds)
                {
                    unitOfWorkLock.Init(id, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId);
                    unitOfWorkLock.Lock();
                }

                // Pick-detail requests are built for every order before the transaction opens, so
                // a missing order line aborts the whole call before anything is written.
                var dic = new Dictionary<string, List<ShippingPickDetailQueryDTO>>();
                foreach (var stockupPickInfo in stockupPickInfos)
                {
                    var orderId = stockupPickInfo.Key;
                    var lines = stockupPickInfo.GroupBy(n => n.ORDER_LINE_ID);
                    var pickDetailQueryDTOs = new List<ShippingPickDetailQueryDTO>();
                    foreach (var line in lines)
                    {
                        var lineId = line.Key;
                        var orderDetail = allOrderDetails.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId && n.LINE_ID == lineId);
                        // The order id and line id go into the message so the failing stock-up
                        // line can be identified.
                        if (orderDetail == null)
                            throw new NullReferenceException(string.Format("{0},{1}出库明细不存在", orderId, lineId).R());
                        // Process data is reset for each order line, so the pick details generated
                        // next belong to that line only.
                        stockupProcessor.SetProcessData(orderDetail, true, true, null, true);
                        pickDetailQueryDTOs.AddRange(stockupProcessor.GeneratePickDetail(line.ToList(), true, true));
                    }
                    dic.Add(orderId, pickDetailQueryDTOs);
                }
                var newPickDetails = new List<shipping_pick_detail>();
                // One transaction covers all orders: if any order fails, the allocations and picks
                // of the earlier orders are rolled back too.
                using (var transaction = _unitOfWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        foreach (var item in dic)
                        {
                            var orderId = item.Key;
                            var pickDetailQueryDTOs = item.Value;

                            header.Register(orderId);
                            // FirstOrDefault leaves a slot null when no row for this order was
                            // loaded.
                            header.SetData(orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                                processes.FirstOrDefault(n => n.ORDER_ID == orderId),
                                processList.Where(n => n.ORDER_ID == orderId).ToList(), null, null, null, null,
                                tradePartner.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                                transport.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                                udf.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId), null, null, null, null);

                            allocationProcessor.SetProcessData(pickDetailQueryDTOs);
                            allocationProcessor.Exceute(orderId);
                            // The pick runs on the pick details the allocation just produced,
                            // together with this order's own stock-up lines.
                            pickProcessor.SetStockups(stockupPickInfos.First(n => n.Key == orderId).ToList());
                            pickProcessor.SetProcessData(allocationProcessor.PickDetails);
                            // Unit and volume fields are filled before the pick runs. Whole-pallet
                            // tagging is tried first, and case-level tagging from the stock-up's
                            // pack level is the fallback.
                            foreach (var pickDetail in allocationProcessor.PickDetails)
                            {
                                if (!CalculatePickDetailUomAndVolByPackLevel4(pickDetail))
                                {
                                    CalculatePickDetailUomAndVol(pickDetail, stockups);
                                }
                            }
                            pickProcessor.Exceute(orderId);
                            newPickDetails.AddRange(pickProcessor.PickDetails);
                        }
                        allocationProcessor.Operations();
                        pickProcessor.Operations();

                        // Without a container id the container step is skipped. Otherwise all pick
                        // details of every order are attached, and the container is marked partly
                        // or fully picked according to the flag.
                        if (!string.IsNullOrEmpty(shippingContainerId))
                        {
                            containerService.SetData(shippingContainerId);
                            containerService.Attached(newPickDetails, false);
                            containerService.SetExtendInfo(_containerInfo);
                            if (!isContainerPickCompleted)
                                containerService.PartPick();
                            else
                                containerService.Picked();
                        }
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        // A rollback failure is logged only at debug level, so the original
                        // exception is the one logged and rethrown to the caller.
                        try
                        {
                            transaction.Rollback();
                        }
                        catch (Exception rollbackEx)
                        {
                            LogEx.LogDebug(rollbackEx.Message);
                        }
                        LogExExt.LogError(ex);
                        throw;
                    }
                }
            }
            // This runs after commit and after the locks are released; a failure here is logged
            // and swallowed, so the committed pick stands.
            if (isContainerPickCompleted)
            {
                try
                {
                    // Only the first stock-up line's location is passed.
                    OccupyFreeLoc(stockups.First().LOC, ownerId, skuId, false);
                }
                catch (Exception ex)
                {
                    LogExExt.LogError(ex);
                }
            }

            //波次更新
            var waveIds = orders.Where(n => !string.IsNullOrEmpty(n.WAVE_ID)).Select(n => n.WAVE_ID).Distinct().ToArray();
            var locIds = stockups.Select(n => n.LOC).Distinct().ToList();
            // Runs in the background with the wave ids as its argument; replenishment and wave
            // updates do not delay or fail the pick itself.
            new TaskContextWithWh(_unity).RunAsync((ids, taskUnity) =>
            {
                // The replenishment lock does not wait, while each location lock retries up to
                // three times.
                using (var unitOfWorkLock = QuantumLockManagerProxy.GetQuantumLockManager<ReplenishmentOperationDesc>("NewAllocatedReplenishment", null, null, QuantumLockManagerProxy.LockCondition.NoWait))
                {
                    unitOfWorkLock.SetWhId(taskUnity.GetWhGid());
                    unitOfWorkLock.Lock();
                    foreach (var id in locIds)
                    {
                        unitOfWorkLock.Init(id, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, skuId);
                        unitOfWorkLock.Lock();
                    }
                    // Replenishment errors are logged and not rethrown, so UpdateWave still runs
                    // after the lock block ends.
                    try
                    {
                        var unitOfWorkSelf = taskUnity.Resolve<UnitOfWork<scmwmsContext>>();
                        TriggerPreReplenishment(ownerId, skuId, locIds);
                        unitOfWorkSelf.Commit();
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogError("拣货触发补货任务处理失败");
                        LogEx.LogError(ex);
                    }
                }
                UpdateWave(ids as IEnumerable<string>);
            }, waveIds);
        }

        /// <summary>
        /// 计算拣货单明细包装单位、体积
        /// </summary>
        /// <param name="pickDetail">拣货明细</param>
        /// <param name="stockups">备货明细</param>
        private void CalculatePickDetailUomAndVol(shipping_pick_detail pickDetail, List<shipping_stockup_detail> stockups)
        {
            // A pack quantity that is null or below 1 is treated as 1 here.
            int packQty = 1;
            var packLevel = stockups.Find(x => x.SHIPPING_ORDER_ID == pickDetail.SHIPPING_ORDER_ID && x.ORDER_LINE_ID == pickDetail.ORDER_LINE_ID)?.PACK_LEVEL;
            // With no stock-up line for this order and line, or no pack level on it, the pick
            // detail keeps its fields unchanged.
            if (packLevel == null)
            {
                return;
            }
            var packInfo = CacheMethod.GetPackDetail(pickDetail.PACK_ID, packLevel, _unity);//包装信息

            if (packInfo != null)
            {
                // Example: 48 allocated with a pack quantity of 12 gives 4 cases; 50 allocated
                // gives a fractional decimal, which is written as it stands.
                var caseQty = pickDetail.ALLOCATED_QTY / ((packInfo.PACK_QTY ?? 1) < 1 ? packQty : packInfo.PACK_QTY);

                pickDetail.PICK_UDF5 = packInfo.UOM_ID;
                pickDetail.PICK_UDF6 = Convert.ToString(caseQty);
                pickDetail.PICK_UDF1 = "箱拣";
                CalculatePickDetailVol(packInfo, pickDetail);
            }
        }

        /// <summary>
        /// 判断按件拣货是否可以按托拣，如果可以则将拣货数量写入托信息字段
        /// </summary>
        /// <param name="pickDetail"></param>
        private bool CalculatePickDetailUomAndVolByPackLevel4(shipping_pick_detail pickDetail)
        {
            var packInfo = CacheMethod.GetPackDetail(pickDetail.PACK_ID, "4", _unity);
            // Rejected when there is no level "4" pack, its quantity is 0, or the allocated
            // quantity leaves a remainder, so the caller falls back to the case calculation.
            if (packInfo == null || packInfo.PACK_QTY == 0 || pickDetail.ALLOCATED_QTY.Value % packInfo.PACK_QTY > 0)
            {
                return false;
            }
            // Example: 96 allocated with a level "4" quantity of 48 gives 2, and the detail is
            // tagged as a whole pallet.
            var opqQty = pickDetail.ALLOCATED_QTY / packInfo.PACK_QTY;

            pickDetail.PICK_UDF5 = packInfo.UOM_ID;
            pickDetail.PICK_UDF6 = Convert.ToString(opqQty);
            pickDetail.PICK_UDF1 = "整托";
            CalculatePickDetailVol(packInfo, pickDetail);
            return true;
        }

        /// <summary>
        /// 计算拣货明细体积（体积等级参考整托等级）
        /// </summary>
        /// <param name="packDetail">包装信息</param>
        /// <param name="pickDetail">拣货明细</param>
        private void CalculatePickDetailVol(pack_detail packDetail, shipping_pick_detail pickDetail)
        {
            int packQty = 1;

            const decimal CM3_TO_DM3 = 1000;
            const int SMALL_VOL = 3000;
            const int BIG_VOL = 10000;
            decimal? packVol = packDetail.VOLUME;
            // A pack quantity that is null or below 1 becomes 1 in this divisor.
            var packDetailQty = (packDetail.PACK_QTY ?? 1) < 1 ? packQty : packDetail.PACK_QTY;

            // With no positive pack volume, the per-unit volume of level "3" is scaled to this
            // pack. Example: level "3" volume 0.06 at quantity 6 is 0.01 per unit, so a pack of 12
            // gets 0.12.
            if (packVol == null || packVol <= 0)
            {
                var pallet = CacheMethod.GetPackDetail(pickDetail.PACK_ID, "3", _unity);

                var packQty1 = (pallet?.PACK_QTY ?? 1) < 1 ? packQty : pallet?.PACK_QTY;
                var packQty2 = packDetail.PACK_QTY;

                // If level "3" is missing or has no volume, packVol stays null.
                packVol = pallet?.VOLUME / packQty1 * packQty2;
            }

            // Number of packs picked. Example: 48 allocated at 12 per pack gives 4, and 0.12 × 4 ×
            // 1000 = 480, which falls in the "3000" band.
            var qtyRatio = pickDetail.ALLOCATED_QTY / packDetailQty;
            decimal? pickVol = packVol * qtyRatio * CM3_TO_DM3;
            // A null pickVol fails both comparisons and lands in the "10000" band.
            if (pickVol < SMALL_VOL)
            {
                pickDetail.PICK_UDF7 = "3000";
            }
            else if (pickVol >= SMALL_VOL && pickVol <= BIG_VOL)
            {
                pickDetail.PICK_UDF7 = "3000-10000";
            }
            else
            {

                pickDetail.PICK_UDF7 = "10000";
            }
        }
    }
}
