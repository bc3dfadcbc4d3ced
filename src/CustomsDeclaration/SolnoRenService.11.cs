/*
 * Confirms picking of one SKU for one or more shipping orders and can optionally pack the picked
 * quantity into a carton. The method first validates the inputs and the orders, selects the
 * stockup lines assigned to the current user, and checks that the scanned batch has enough
 * available stock. It then turns matching stockup lines into pick DTOs, using strict or non-strict
 * batch rules. Each order is processed under a "Pick" lock in its own database transaction, which
 * runs the wave pick, serial scanning and packing. Afterwards, the method can mark the pick
 * details of half-strict SKUs and returns the packing rows and summary.
 */
using MySqlConnector;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core.ExceptionModel;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.AutoMapperEx;
using SCM.Contract.Configration.IService;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Param;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Logic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BusinessModel;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.Serial;
using SCM.WMS7.Service.Common.Processor.CheckStrategy;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Processor.Transfer;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 拣货服务
    /// </summary>
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// 出库单拣货
        /// </summary>
        /// <param name="shippingOrderIds">出库单号</param>
        /// <param name="sKuId">商品标识</param>
        /// <param name="isPacking">是否装箱</param>
        /// <param name="produceDate">产品日期</param>
        /// <param name="seriserNumbers">序列号</param>
        /// <param name="packQty">装箱数量</param>
        /// <param name="stockPickDetails">拣货商品明细列表</param>
        /// <param name="cartonId">箱号</param>
        /// <param name="lpnId">托盘号</param>
        /// <param name="loc">储位</param>
        public object StockupPick(List<string> shippingOrderIds, string loc, string sKuId, bool isPacking,
            bool isSeriesNumberControl, bool isStrictControl, DateTime? produceDate,
            List<string> seriserNumbers, int packQty, List<StockPickDetail> stockPickDetails, string cartonId, string lpnId, bool IsCreatedShippingContainer = true)
        {
            #region 参数验证

            // An empty order list is rejected before any query runs.
            if (shippingOrderIds.Count() == 0)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R(string.Format(
                    Quantum.FrameWorkCore.WebUI.C.R("CustomsDeclaration_000295"))));
            }

            // Packing is only allowed when a single order is picked. Because of this, the
            // per-order loop below runs at most once when isPacking is true.
            if (shippingOrderIds.Count() > 1)
            {
                if (isPacking)
                {
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R(string.Format(
                        Quantum.FrameWorkCore.WebUI.C.R("CustomsDeclaration_000299"))));
                }
            }

            // Under serial-number control, at least one serial number must be supplied. The same
            // list is later scanned against each picked order.
            if (isSeriesNumberControl)
            {
                if (seriserNumbers.Count() == 0 || !seriserNumbers.Any())
                {
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R(string.Format(
                        Quantum.FrameWorkCore.WebUI.C.R("CustomsDeclaration_000300"))));
                }
            }

            if (stockPickDetails.Count() == 0)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R(string.Format(
                    Quantum.FrameWorkCore.WebUI.C.R(nameof(IL_C.CustomsDeclaration_000301))))/*IL_C.CustomsDeclaration_000301*/);
            }

            // Packing needs a carton id, because it is passed on to ScanAndSealingPackingExt.
            if (isPacking && string.IsNullOrEmpty(cartonId))
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R(string.Format("装箱标识不能为空")));
            }

            #endregion 参数验证



            #region 业务检验

            // The counts must match, so any requested id with no order row is rejected. Duplicate
            // ids in the input also make the counts differ and are rejected.
            var orders = repo.GetQueryableByQuery<Model.Models.shipping_order>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
            if (orders.Count != shippingOrderIds.Count)
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("订单{0}不存在"), string.Join(",", shippingOrderIds.Except(orders.Select(n => n.SHIPPING_ORDER_ID)))));
            }

            // 含有订单取消申请的订单类型，不允许进行确认拣货操作-订单拣货
            var cancelOrderList = orders.Where(o => o.IS_CANCEL == "Y").ToList();
            // Collects the ids of cancelled orders into one comma-separated string for the error
            // message. The string keeps a trailing comma.
            if (cancelOrderList.Any())
            {
                var orderIds = "";
                foreach (var cancelOrder in cancelOrderList)
                {
                    orderIds += cancelOrder.SHIPPING_ORDER_ID + ",";
                }
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("出库单{0}含有订单取消申请,不允许确认拣货"), orderIds));
            }

            // Merged picking needs a single owner, because the inventory and SKU rule lookups
            // below use that one owner id.
            var ownerIds = orders.Select(n => n.OWNER_ID).Distinct().ToList();
            if (ownerIds.Count > 1)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("多单合并拣货必须是相同货主"));
            }

            var tradePartns = repo.GetByQuery<shipping_trade_partner>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), true, true);
            // When containers are to be created, every order needs exactly one trade partner with
            // a customer id. The message lists the orders whose partner is missing or has no
            // customer.
            if (IsCreatedShippingContainer)
            {
                if (tradePartns.Count != shippingOrderIds.Count || tradePartns.Any(n => string.IsNullOrEmpty(n.CUSTOMER_ID)))
                {
                    var tradeOrderIds = tradePartns.Where(n => !string.IsNullOrEmpty(n.CUSTOMER_ID)).Select(n => n.SHIPPING_ORDER_ID).ToList();
                    throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("订单{0}客户信息未维护"), string.Join(",", shippingOrderIds.Except(tradeOrderIds))));
                }
            }

            // This is safe to take because at least one order exists and all orders share this
            // owner.
            string ownerId = ownerIds.First();
            // Only LINE_IDs of detail rows with a positive pick quantity take part. The detail
            // rows are matched to orders by LINE_ID and SHIPPING_ORDER_ID further down.
            var lines = stockPickDetails
                .Where(o => o.STOCK_PICK_QTY > 0).Select(o => (o.LINE_ID)).ToList();

            // Keeps lines of these orders for this SKU that are not closed or fully stocked up and
            // that are designated to the current user. The remaining quantity is (STOCKUP_QTY -
            // PICKED_QTY) ?? 0, so a line with 10 stocked up and 4 picked is kept (6 > 0), while
            // one with 10 picked, or with a null operand, is dropped. LPN and location filter only
            // when they are given.
            var stockupDetails = repo.GetQueryableByQuery<Model.Models.shipping_stockup_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) &&
                n.STOCKUP_STATUS_SC != OrderStockupStatus.Closed && n.STOCKUP_STATUS_SC != OrderStockupStatus.Stockup
                && (n.STOCKUP_QTY - n.PICKED_QTY ?? 0) > 0 && n.SKU_ID == sKuId && n.DESIGNATE_BY == LoginUser.UserID && n.IS_DESIGNATE == "Y" && lines.Contains(n.LINE_ID)).
                Where(n => string.IsNullOrEmpty(lpnId) || n.LPN_ID == lpnId).
                Where(n => string.IsNullOrEmpty(loc) || n.LOC == loc).ToList();

            if (!stockupDetails.Any())
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R(nameof(IL_C.CustomsDeclaration_000303)));
            }

            var stockupList = new List<ShippingWaveStockupDTO>();
            var updateStockups = new List<shipping_stockup_detail>();

            #endregion 业务检验

            #region 库存控制

            #region 库存搜索

            // Available inventory for the owner, SKU and exact produce date, optionally narrowed
            // by LPN and location. The query stays deferred until the Sum below.
            var inventory = repo.GetQueryableByQuery<Model.Models.vinventory>(o => o.OWNER_ID == ownerId && o.SKU_ID == sKuId && o.PRODUCE_DATE == produceDate
            && o.INV_QTY > 0 && o.AVAILABLE_QTY > 0)
               .Where(n => string.IsNullOrEmpty(lpnId) || n.LPN_ID == lpnId)
               .Where(n => string.IsNullOrEmpty(loc) || n.LOC == loc);

            decimal? sumInvQty = inventory.Select(n => n.AVAILABLE_QTY).Sum();
            // A sum without a value is treated as no stock for the scanned batch.
            if (!sumInvQty.HasValue)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("扫描物料无该批次库存"));
            }

            #endregion 库存搜索

            #region 扫描库存控制

            // In strict mode, every selected stockup line must carry the same produce date. Each
            // line with a nonzero requested quantity is then picked, stamped with the scanned
            // date.
            if (isStrictControl == true)
            {
                //扫描的批次号要一样
                var exInv = stockupDetails.Select(o => o.PRODUCE_DATE).Distinct().ToList();
                if (exInv.Any() && exInv.Count > 1)
                {
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("CustomsDeclaration_000304"));
                }
                foreach (var item in stockupDetails)
                {
                    ShippingWaveStockupDTO stockup = new ShippingWaveStockupDTO();
                    stockup.LINE_ID = Convert.ToDecimal(item.LINE_ID);
                    stockup.OWNER_ID = item.OWNER_ID;
                    stockup.LOC = item.LOC;
                    stockup.ORDER_LINE_ID = Convert.ToDecimal(item.ORDER_LINE_ID);
                    // The requested quantity comes from the detail row with the same line and
                    // order. When there is no such row, Convert.ToDecimal(null) gives 0 and the
                    // line is skipped.
                    var pickdetail = stockPickDetails.FirstOrDefault(o => o.LINE_ID == item.LINE_ID && o.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                    decimal pickQty = Convert.ToDecimal(pickdetail?.STOCK_PICK_QTY);
                    if (pickQty != 0)
                    {
                        stockup.PICKED_QTY = pickQty;
                        stockup.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                        stockup.PRODUCE_DATE = produceDate;
                        stockup.SKU_ID = item.SKU_ID;
                        stockup.LPN_ID = item.LPN_ID;
                        stockupList.Add(stockup);
                    }
                }
            }
            else
            {
                //扫描的批次号 = 分派的批次号
                var exInv1_sales = stockupDetails.Where(o => Convert.ToDateTime(produceDate).ToString("yyyyMMdd")
                 == Convert.ToDateTime(o.PRODUCE_DATE).ToString("yyyyMMdd")).ToList();
                foreach (var item in exInv1_sales)
                {
                    ShippingWaveStockupDTO stockup = new ShippingWaveStockupDTO();
                    stockup.LINE_ID = Convert.ToDecimal(item.LINE_ID);
                    stockup.OWNER_ID = item.OWNER_ID;
                    stockup.LOC = item.LOC;
                    stockup.ORDER_LINE_ID = Convert.ToDecimal(item.ORDER_LINE_ID);
                    var pickdetail = stockPickDetails.FirstOrDefault(o => o.LINE_ID == item.LINE_ID && o.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                    decimal pickQty = Convert.ToDecimal(pickdetail?.STOCK_PICK_QTY);
                    if (pickQty != 0)
                    {
                        stockup.PICKED_QTY = pickQty;
                        stockup.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                        stockup.SKU_ID = item.SKU_ID;
                        stockup.PRODUCE_DATE = produceDate;
                        stockup.LPN_ID = item.LPN_ID;
                        stockupList.Add(stockup);
                    }
                }
                //扫描的批次号 =NULL 分派的批次号
                var exInv1_oth = stockupDetails.Where(o => o.PRODUCE_DATE == null && produceDate.HasValue).ToList();
                foreach (var item in exInv1_oth)
                {
                    ShippingWaveStockupDTO stockup = new ShippingWaveStockupDTO();
                    stockup.LINE_ID = Convert.ToDecimal(item.LINE_ID);
                    stockup.OWNER_ID = item.OWNER_ID;
                    stockup.LOC = item.LOC;
                    stockup.ORDER_LINE_ID = Convert.ToDecimal(item.ORDER_LINE_ID);
                    var pickdetail = stockPickDetails.FirstOrDefault(o => o.LINE_ID == item.LINE_ID && o.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                    decimal pickQty = Convert.ToDecimal(pickdetail?.STOCK_PICK_QTY);
                    if (pickQty != 0)
                    {
                        stockup.PICKED_QTY = pickQty;
                        stockup.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                        stockup.SKU_ID = item.SKU_ID;
                        stockup.LPN_ID = item.LPN_ID;
                        stockup.PRODUCE_DATE = produceDate;
                        stockupList.Add(stockup);
                        updateStockups.Add(item);
                    }
                }
            }
            #endregion 扫描库存控制

            bool is_HalfStrictControl = false;
            // The half-strict flag comes from the SKU rule: SKU_GROUP4 equal to "是" (yes) turns it
            // on. It later decides whether pick details are marked and is returned as isSoft.
            var search_sku = repo.Get<sku_rule>(n => n.OWNER_ID == ownerId && n.SKU_ID == sKuId);
            if (search_sku.SKU_GROUP4 == "是")
            {
                is_HalfStrictControl = true;
            }

            // Total requested must not exceed available stock. For example, 8 available against
            // picks of 5 and 4 (9) throws.
            if (sumInvQty < stockupList.Sum(o => o.PICKED_QTY))
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("扫描物料批次库存不足"));
            }

            #region 分配对各个出库单拣货

            // Groups pick DTOs by order, so that each order is locked, picked and committed
            // separately.
            var shippingOrderWaveStockupMap = stockupList.GroupBy(o => o.SHIPPING_ORDER_ID).ToDictionary(g => g.Key, g => g);

            // These stay null unless packing creates containers. In that case they fill the
            // packing part of the result.
            List<Tuple<shipping_container, List<shipping_container_detail>>> createdShippingContainers = null;
            List<object> packingList = null;
            List<object> packingSummary = null;

            if (shippingOrderWaveStockupMap.Any())
            {
                foreach (var item in shippingOrderWaveStockupMap)
                {
                    var tempStockupLst = new List<ShippingWaveStockupDTO>();
                    // The lock is keyed by order id and SKU with a single retry. Everything up to
                    // the final commit of this order runs inside its using block.
                    using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick", item.Key, null,
                        FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, sKuId))
                    {
                        locker.SetWhId(CommonMethod.GetWhGid(unity));
                        locker.Lock();//锁定task

                        // This lock is keyed on loadId and is only taken when packing and loadId
                        // is empty after SetLoadId. Otherwise it is obtained but never locked.
                        using (var containerCreatornLocker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerCreate", loadId, null,
                            FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
                        {
                            containerCreatornLocker.SetWhId(CommonMethod.GetWhGid(unity));

                            if (isPacking)
                            {
                                var loadOrderService = unity.Resolve<ILoadOrderService>();
                                var shippingContainerService = unity.Resolve<IShippingContainerService>();
                                var cacheShippingOrderRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
                                // Registers the order in the cache so that CheckOrderExist and
                                // SetLoadId can work on it before a container is created.
                                cacheShippingOrderRelatedData.Register(item.Key, null);
                                CheckOrderExist(cacheShippingOrderRelatedData);
                                SetLoadId(loadOrderService, cacheShippingOrderRelatedData, isLoadBySysSetting: false);

                                //若复核配货和任务ID为空时，可以将lock设置在此处
                                if (string.IsNullOrEmpty(loadId))
                                {
                                    containerCreatornLocker.Lock();
                                }
                            }

                            // The transaction is opened before repo.Update, so the date updates
                            // for this order's stockup lines commit or roll back together with the
                            // pick.
                            var tran = unitofWork.DataContext.Database.BeginTransaction();
                            if (updateStockups.Any())
                            {
                                repo.Update(updateStockups.Where(n => n.SHIPPING_ORDER_ID == item.Key).ToList());
                            }
                            try
                            {
                                tempStockupLst = item.Value.ToList();

                                var service = unity.Resolve<BaseInfoService>();
                                // First needs a trade partner row for the order, which the
                                // customer check above guarantees only when
                                // IsCreatedShippingContainer is true.
                                var tempShippingTrade = tradePartns.First(n => n.SHIPPING_ORDER_ID == item.Key);
                                if (tempShippingTrade == null)
                                {
                                    throw new NullReferenceException(item.Key + "shippingTrade为空");
                                }
                                // Runs the wave pick for this order's DTOs, using the order's wave
                                // id and the partner's customer id.
                                service.ShippingWaveStockupPick(orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == item.Key)?.WAVE_ID, tempShippingTrade.CUSTOMER_ID, null, tempStockupLst, null, null, item.Key);
                                // Takes the first stockup line of the order as the source of
                                // order, owner, SKU and property values for serial scanning and
                                // packing.
                                var stock = stockupDetails.FirstOrDefault(o => o.SHIPPING_ORDER_ID == item.Key);
                                if (isSeriesNumberControl)
                                {
                                    var shippingSerialService = unity.Resolve<ShippingSerialService>();

                                    shippingSerialService.SetProcessData(stock.SHIPPING_ORDER_ID, stock.OWNER_ID,
                                        stock.SKU_ID);
                                    var serialNumbers = seriserNumbers;
                                    shippingSerialService.ScanSerial(serialNumbers, null, stock?.SKU_PROPERTY);
                                }

                                //装箱处理
                                if (isPacking && IsCreatedShippingContainer)
                                {
                                    // The packed quantity is the order's total picked quantity.
                                    // The single-order rule for packing means the result is
                                    // assigned once and not overwritten.
                                    var stockedQty = tempStockupLst.Sum(o => o.PICKED_QTY);
                                    createdShippingContainers = ScanAndSealingPackingExt(
                                        tempShippingTrade.CUSTOMER_ID, stock.SHIPPING_ORDER_ID, stock.SKU_ID,
                                        cartonId, null, stockedQty.GetValueOrDefault(), packQty);
                                }
                                // Saves the unit-of-work changes inside the open transaction, then
                                // commits it.
                                unitofWork.Commit(true);
                                tran.Commit();
                            }
                            catch (Exception ex)
                            {
                                // A failed rollback is only logged at debug level, so the original
                                // exception is still the one rethrown.
                                try
                                {
                                    tran.Rollback();
                                }
                                catch (Exception exx)
                                {
                                    LogEx.LogDebug(exx.Message);
                                }

                                throw ex;
                            }
                            finally
                            {
                                // The transaction is disposed on both success and failure.
                                if (tran != null)
                                {
                                    tran.Dispose();
                                }
                            }
                        }

                        #region 更改波次拣货单拣货信息

                        // For half-strict SKUs, picked details of this order and SKU with an empty
                        // PICK_UDF1 get "未灌程序". Filled values are left alone, so a detail is
                        // marked only once. This runs after the transaction but still under the
                        // Pick lock.
                        if (is_HalfStrictControl)
                        {
                            var shipping_pick_details = new List<Model.Models.shipping_pick_detail>();
                            var pickDetailList = repo.GetQueryableByQuery<Model.Models.shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == item.Key
                              && n.SKU_ID == sKuId && (string.IsNullOrEmpty(loc) || n.LOC == loc) && n.ORDER_STATUS_SC == OrderStatus.Picked && string.IsNullOrEmpty(n.PICK_UDF1)
                            ).ToList();

                            if (pickDetailList.Any())
                            {
                                foreach (var shipping_pick_detail in pickDetailList)
                                {
                                    shipping_pick_detail.PICK_UDF1 = "未灌程序";
                                    shipping_pick_details.Add(shipping_pick_detail);
                                }
                            }

                            // The update is called even when no details matched and the list is
                            // empty.
                            repo.Update(shipping_pick_details);
                        }

                        #endregion 更改波次拣货单拣货信息

                        // Commits the unit of work after the transaction is closed, which is where
                        // the half-strict marking is saved.
                        unitofWork.Commit(true);
                    }
                }
            }
            #endregion 分配对各个出库单拣货
            // Flattens each created container into one row per container detail. It also collects
            // the container ids for the summary query.
            if (createdShippingContainers != null)
            {
                packingList = new List<object>();
                var detailIds = new List<string>();

                foreach (var d in createdShippingContainers)
                {
                    foreach (var cc in d.Item2)
                    {
                        packingList.Add(new
                        {
                            SHIPPING_CONTAINER_ID = d.Item1.SHIPPING_CONTAINER_ID,
                            CONTAINER_FLAG = d.Item1.CONTAINER_FLAG,
                            SKU_ID = cc.SKU_ID,
                            SKU_NAME = cc.SKU_NAME,
                            SCONTAINER_QTY = cc.SCONTAINER_QTY,
                        });
                    }

                    detailIds.Add(d.Item1.SHIPPING_CONTAINER_ID);
                }
                // The summary is fetched only when at least one container id was collected.
                // Otherwise packingSummary stays null.
                if (detailIds.Count > 0)
                {
                    packingSummary = SearchPackingSummaryInfo(detailIds);
                }
            }

            #endregion 库存控制

            // The result is an anonymous object. packingList and packingSummary are null when
            // nothing was packed, and isSoft reports the half-strict flag.
            return new
            {
                packingList = packingList,
                isSoft = is_HalfStrictControl,
                packingSummary = packingSummary
            };
        }
    }
}
