using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.WorkContextExtensions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.BaseModel.Class;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 出库发货应用服务
    /// </summary>
    public partial class ShippingAppService : ShippingOrderAppService
    {
        // The shipping processor BatchShipping and WaveShipping run every group through, and the
        // histories WaveShipping collects (cleared at its start).
        private ShippingProcessor _shippingProc;
        private ShippingProcessor shippingProc => _shippingProc ??= this.Unity.Resolve<ShippingProcessor>();
        private readonly List<shipping_detail_history> sdhs = new List<shipping_detail_history>();

        /// <summary>
        /// Readies the shipping processor for a run over the shared cache, as ShippingByOrderIds does: the batch
        /// options with the header updated by each order (ProhibitUpdateOrder off) and the order's messages sent in
        /// sequence on the request's context, no auto-commit, and the cache that the run fills as its related data.
        /// </summary>
        private void PrepareShippingProcessor(CacheShippingOrderRelatedData shippingRelatedData, ShippingOrderOptions shippingOrderOptions)
        {
            var options = InitOptions();
            options.IsExecuteDetailTimestamp = false;
            options.ProhibitUpdateOrder = false;
            options.IsNoUsingSqlUpdatePick = true;
            options.IsSendMessageEnableSequence = true;
            options.shippingCondition = shippingOrderOptions?.shippingCondition;
            InitProcess(shippingProc, options);
            shippingProc.SetRelatedData(shippingRelatedData);
        }

        /// <summary>
        /// 批量发货及备货发货业务
        /// </summary>
        /// <param name="ids">出库单编号集合</param>
        public List<SyncResult> BatchShipping(List<string> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                throw new BusinessException("出库单号不能为空");
            }
            // The stored order codes of a cancelled and a closed order (DTO.Other.ShippingOrderStatus numbers its
            // members 0, 1 ... and matches no stored order).
            int[] invalidStatus = new[] { OrderStatus.Cancelled, OrderStatus.Closed };
            // Cancelled and closed orders are dropped here. Only the remaining ids go on to be
            // shipped.
            List<shipping_order> orders = UnitOfWorkWrap.DataContext.shipping_order.Where(n => ids.Contains(n.SHIPPING_ORDER_ID) && !invalidStatus.Contains(n.ORDER_STATUS_SC)).ToList();
            if (orders == null || orders.Count == 0)
            {
                // null rather than an empty list is returned when no order is left. Cancelled and
                // closed orders get no result entry at all.
                return null;
            }
            List<string> waveIds = new List<string>();
            List<SyncResult> processResult = new List<SyncResult>();
            List<shipping_detail_history> histories = new List<shipping_detail_history>();
            var repo = UnitOfWorkWrap.UnitOfWork.GetRepository();
            // 准备共用缓存数据
            CacheShippingOrderRelatedData shippingRelatedData = new CacheShippingOrderRelatedData();
            // 设置是否使用Track加载数据
            shippingRelatedData.IsNoTracking = UnitOfWorkWrap.IsDetachedCommitted;
            PrepareShippingProcessor(shippingRelatedData, null);
            // 按仓库+库存组织+业务ID 查询出库单明细
            List<shipping_order_detail> allDetails = BatchGetAllShippingOrderDetails(ids);
            orders.Select(n => n.SHIPPING_ORDER_ID).ToList().ForEach(orderid =>
            {
                List<OrderDetailAction> processes = GetOrderDetailProcess(allDetails.Where(w => w.SHIPPING_ORDER_ID == orderid).ToList());
                // 判断当前订单是否需要加载实体
                bool isNoTracking = IsOrderNeedDetached(processes);
                // The tracking mode is decided once per order from all its line groups, before any
                // group is run. The cache reads its own mode from the unit of work only once,
                // before the loop.
                UnitOfWorkWrap.SetDetachedCommitted(isNoTracking);
                foreach (OrderDetailAction process in processes)
                {
                    // Commits are held back for each line group, so a group's changes are written
                    // only by the Commit call below. A failing group can then be reset without
                    // touching groups already committed.
                    UnitOfWorkWrap.ProhibitCommit();
                    string shippingOrderId = process.OrderId;
                    try
                    {
                        List<decimal> processLineIds = process.LineIds;
                        #region 缓存数据获取

                        // This narrows the shared cache to the lines of this group. The predicate
                        // captures processLineIds, so it must stay a fresh local for each group.
                        shippingRelatedData.Register(shippingOrderId, n => processLineIds.Contains(n.LINE_ID));
                        string[] skuIds = shippingRelatedData.GetDetailSkuIds();
                        // The SKU owner is preferred and the owner is the fallback. For example,
                        // SKU_OWNER_ID null and OWNER_ID "A" gives "A". This is null when the
                        // order is not in the cache.
                        string ownerId = shippingRelatedData.GetOrder() != null ? shippingRelatedData.GetOrder()?.SKU_OWNER_ID ?? shippingRelatedData.GetOrder()?.OWNER_ID : null;
                        // 预加载
                        List<shipping_pick_detail> picks = null;
                        if (shippingRelatedData.GetOrder() != null)
                        {
                            picks = shippingRelatedData.GetPicks();
                            decimal[] lineIds = picks.Select(n => n.ORDER_LINE_ID.GetValueOrDefault()).Distinct().ToArray();
                            // 获取需要处理明细数据
                            List<shipping_order_detail> prcessDetails = shippingRelatedData.GetDetails().Where(n => lineIds.Contains(n.LINE_ID)).ToList();
                            UnitOfWorkWrap.Trackings(prcessDetails);
                            UnitOfWorkWrap.Trackings(picks);
                            // 记录订单
                            TrackingOrder(shippingRelatedData);
                            // 准备缓存数据
                            PrepareCacheData(repo, shippingRelatedData, shippingOrderId, ownerId, skuIds);
                        }
                        #endregion

                        #region 发货业务
                        // picks stays null when the order was not found in the cache, and it is
                        // passed on as null.
                        shippingProc.SetProcessData(picks);
                        shippingProc.Exceute(shippingOrderId);
                        additionalProcess?.Exceute(shippingProc.Data);
                        histories.AddRange(shippingProc.Data);
                        #endregion

                        // 统一提交
                        this.Commit(() =>
                        {
                            // 调用消息
                            new TaskContextWithWh(this.Unity).RunAsync(taskUnity => taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity));
                        });
                        processResult.Add(new SyncResult { IS_OK = "Y", ShippingOrderId = shippingOrderId });
                        // Only groups that committed add their wave, and each wave is added once,
                        // so UpdateWaveStatus sees each successful wave once.
                        if (!string.IsNullOrEmpty(shippingProc.Order.WAVE_ID) && !waveIds.Contains(shippingProc.Order.WAVE_ID))
                        {
                            waveIds.Add(shippingProc.Order.WAVE_ID);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Tracked changes of the failed group are dropped so the next group starts
                        // from a clean unit of work. The failure is recorded as "N" with the
                        // exception message, and the loop goes on with the next group.
                        UnitOfWorkWrap.Reset();
                        processResult.Add(new SyncResult { IS_OK = "N", ShippingOrderId = shippingOrderId, ERROR_MSG = ex.Message });
                        LogEx.LogInfo("发货出错");
                        LogEx.LogError(ex);
                    }
                }
            });
            // The serials recorded on the shipped orders' picks are shipped with them, as ShippingByOrderIds ships
            // them; as the order's own shipping (OutboundInfoService.Shipping) does, whatever stock status the scan
            // left them in.
            var shippedOrderIds = processResult.Where(n => n.IS_OK == "Y").Select(n => n.ShippingOrderId).Distinct().ToList();
            if (shippedOrderIds.Count > 0)
            {
                var serialService = this.Unity.Resolve<SerialServiceNew>();
                serialService.SetIsNotCheckInvSerialStatus(true);
                foreach (var serialGroup in serialService.GetOrderWaitingShippingHistories(shippedOrderIds).GroupBy(n => new { n.OWNER_ID, n.SKU_ID }))
                {
                    serialService.Init(serialGroup.Key.OWNER_ID, serialGroup.Key.SKU_ID, null);
                    serialService.SetProcessData(serialGroup.Cast<SCM.WMS7.Model.ShippingSerialDetail.IShippingSerialDetail>().ToList());
                    serialService.Shipping();
                    LinkSerialsToHistories(serialGroup.ToList(), histories);
                }
                this.Commit();
            }
            UpdateWaveStatus(waveIds);
            return processResult;
        }

        /// <summary>
        /// Links each shipped serial to the shipping history of its order line written by this run (SDH_GUID), as the
        /// shipping processor links serials shipped before it runs (OutboundFlowAbstratorProcessor.ProcessSerail): a
        /// history takes unlinked serials of its line, largest pack first, while its shipped quantity covers them.
        /// A serial's cancel (ShippingSerialService.CancelShippingSerial) finds the quantity to put back by this link.
        /// </summary>
        private static void LinkSerialsToHistories(List<shipping_serial_detail_history> serials, List<shipping_detail_history> histories)
        {
            foreach (shipping_detail_history history in histories)
            {
                decimal reduce = history.SHIPPED_QTY ?? 0;
                foreach (shipping_serial_detail_history serial in serials
                    .Where(n => n.SHIPPING_ORDER_ID == history.SHIPPING_ORDER_ID && n.ORDER_LINE_ID == history.ORDER_LINE_ID && string.IsNullOrEmpty(n.SDH_GUID))
                    .OrderByDescending(n => n.PACK_QTY).ToList())
                {
                    decimal packQty = serial.PACK_QTY ?? 1;
                    if (reduce < packQty) continue;
                    serial.SDH_GUID = history.SHIPPING_HISTORY_ID;
                    reduce -= packQty;
                    if (reduce == 0) break;
                }
            }
        }

        /// <summary>
        /// 提交后续发货业务最终发送消息
        /// </summary>
        public void SendLog()        {
            // The event log is sent on a separate task context and runs asynchronously, the same
            // way as in the commit callback of BatchShipping.
            new TaskContextWithWh(this.Unity).RunAsync(taskUnity => taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity));
        }

        /// <summary>
        /// 波次发货处理
        /// </summary>
        public bool WaveShipping(List<shipping_order> shippingOrders, ShippingOrderOptions shippingOrderOptions)
        {
            List<string> waveIds = new List<string>();
            var repo = UnitOfWorkWrap.UnitOfWork.GetRepository();
            // 缓存数据清理
            sdhs.Clear();
            bool result = false;
            // 准备共用缓存数据
            CacheShippingOrderRelatedData shippingRelatedData = new CacheShippingOrderRelatedData();
            // 设置是否使用Track加载数据
            shippingRelatedData.IsNoTracking = UnitOfWorkWrap.IsDetachedCommitted;
            PrepareShippingProcessor(shippingRelatedData, shippingOrderOptions);
            foreach (var shippingOrder in shippingOrders)
            {
                // 按仓库+库存组织+业务ID 查询出库单明细
                List<shipping_order_detail> shippingOrderDetails = BatchGetShippingOrderDetails(shippingOrder.SHIPPING_ORDER_ID);
                List<OrderDetailAction> processes = GetOrderDetailProcess(shippingOrderDetails);
                // 判断当前订单是否需要加载实体
                bool isNoTracking = IsOrderNeedDetached(processes);
                // 订单没有明细
                if (shippingOrderDetails.Count == 0)
                {
                    continue;
                }
                UnitOfWorkWrap.SetDetachedCommitted(isNoTracking);
                int[] invalidStatus = new int[] {
                    (int)ShippingOrderStatus.PickCompleted, (int)ShippingOrderStatus.ShippingProcessing,
                    (int)ShippingOrderStatus.Closed, (int)ShippingOrderStatus.Shipped,
                    (int)ShippingOrderStatus.Cancel
                };
                List<string> pickIds = DBWhere(shippingOrderOptions, shippingOrder.SHIPPING_ORDER_ID).ToList();
                if (pickIds == null || pickIds.Count == 0)
                {
                    // An order skipped here does not set result. When every order is skipped,
                    // false is returned.
                    continue;
                }

                foreach (OrderDetailAction process in processes)
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    string shippingOrderId = process.OrderId;
                    List<decimal> processLineIds = process.LineIds;
                    // 缓存数据准备
                    shippingRelatedData.Register(shippingOrderId, n => processLineIds.Contains(n.LINE_ID));
                    string[] skuIds = shippingRelatedData.GetDetailSkuIds();
                    string ownerId = shippingRelatedData.GetOrder() != null ? shippingRelatedData.GetOrder()?.SKU_OWNER_ID ?? shippingRelatedData.GetOrder()?.OWNER_ID : null;
                    // 出库单明细缓存数据
                    List<shipping_pick_detail> picks = null;
                    if (shippingRelatedData.GetOrder() != null)
                    {
                        picks = shippingRelatedData.GetPicks();
                        // 按授权区域过滤拣货明细
                        if (shippingOrderOptions != null && shippingOrderOptions.IsAuthArea)
                        {
                            SearchParameters searchParameters = new SearchParameters();
                            CommonMethod.SearchAddAuthAreaOrLoc<shipping_pick_detail>(searchParameters, CommonMethod.GetWh(this.Unity), null, null);
                            // Picks are filtered in memory to the areas and locations authorised
                            // in the current warehouse. A group with nothing left is skipped
                            // without being tracked or shipped.
                            picks = picks.AsQueryable().Where(searchParameters.QueryModel, "").ToList();
                            if (!picks.Any())
                            {
                                continue;
                            }
                        }
                        // 获取拣货明细的订单明细主键
                        decimal[] lineIds = picks.Select(n => n.ORDER_LINE_ID.GetValueOrDefault()).Distinct().ToArray();
                        // 获取需要处理明细数据
                        List<shipping_order_detail> prcessDetails = shippingRelatedData.GetDetails().Where(n => lineIds.Contains(n.LINE_ID)).ToList();
                        UnitOfWorkWrap.Trackings(prcessDetails);
                        UnitOfWorkWrap.Trackings(picks);
                        // 记录订单
                        TrackingOrder(shippingRelatedData);
                        // 一些缓存数据准备
                        PrepareCacheData(repo, shippingRelatedData, shippingOrderId, ownerId, skuIds);
                    }
                    // 发货流程
                    // 默认出库数为拣货数
                    shippingProc.SetProcessData(picks);
                    // Each group's Data is appended to sdhs, which is cleared at the start of the
                    // call. It therefore holds only the histories of this call.
                    shippingProc.Exceute(shippingOrderId);
                    // 进行批量写入历史
                    sdhs.AddRange(shippingProc.Data);
                    // The lock check runs after each group is executed. Throwing here skips
                    // UpdateWaveStatus for every wave collected so far.
                    if (IsLockExpired)
                    {
                        throw new BusinessException("备货拣货超时");
                    }
                    if (!string.IsNullOrEmpty(shippingProc.Order.WAVE_ID) && !waveIds.Contains(shippingProc.Order.WAVE_ID))
                    {
                        waveIds.Add(shippingProc.Order.WAVE_ID);
                    }
                }
                // result becomes true as soon as one order gets through all its groups.
                result = true;
            }
            UpdateWaveStatus(waveIds);
            return result;
        }

#if CANNOT_COMPILE // private, called nowhere; its line batching (LineMultiProcess/LoopBatch) is written nowhere
        /// <summary>
        /// 发货处理，只处理对应拣货明细
        /// </summary>
        /// <param name="shippingOrderId">出库单</param>
        /// <param name="lineIds">指定的订单明细</param>
        /// <param name="pickIds">指定的配货明细</param>
        /// <param name="shippingRelatedData">相关缓存数据</param>
        /// <param name="ownerInfo">货主库存属性分配缓存数据</param>
        /// <param name="shippingProc">发货处理器</param>
        /// <param name="serialServiceNew">序列号处理器</param>
        /// <returns>未出货数量</returns>
        private decimal ShippingOrder(string shippingOrderId, List<decimal> lineIds, List<string> pickIds, CacheShippingOrderRelatedData shippingRelatedData, CacheOwnerInfo ownerInfo, ShippingProcessor shippingProc, SerialServiceNew serialServiceNew)
        {
            List<decimal> processLineIds = GetProcessLineIds<shipping_pick_detail>(m => m.SHIPPING_ORDER_ID == shippingOrderId && m.PICKED_QTY > 0, x => x.ORDER_LINE_ID.Value, lineIds, pickIds);
            #region 订单行号分组处理
            // 按订单行号分组处理，主要解决相同订单行号分配多个库存批次的情况
            IEnumerable<IGrouping<decimal, shipping_pick_detail>> pickGroups = shippingRelatedData.GetPicks().GroupBy(n => n.ORDER_LINE_ID.Value);
            // Picks are grouped by ORDER_LINE_ID.Value, so every pick must have a line id. A null
            // one makes .Value throw.
            BatchProcess<decimal> batchProcess = LineMultiProcess(processLineIds, (batch) =>
            {
                List<decimal> batchLineIds = batch.GetProcessData();
                decimal[] orderLineIds = batchLineIds.Cast<decimal>().ToArray();
                // The tracking mode is read again for each batch, because it can change between
                // calls.
                shippingRelatedData.IsNoTracking = UnitOfWorkWrap.IsDetachedCommitted;
                // With pickIds given, only those picks are loaded. Either way, only picks with
                // PICKED_QTY above 0 are loaded.
                if (pickIds != null && pickIds.Count > 0)
                {
                    shippingRelatedData.Fill(new List<string> { shippingOrderId }, null, null, null, new List<shipping_order_detail>(), null, null, null, null, null, new List<shipping_pick_detail>(),
                        pickFilter: n => batchLineIds.Contains(n.ORDER_LINE_ID.Value) && n.PICKED_QTY > 0 && pickIds.Contains(n.PICK_ID),
                        detailFilter: n => orderLineIds.Contains(n.LINE_ID));
                }
                else
                {
                    shippingRelatedData.Fill(new List<string> { shippingOrderId }, null, null, null, new List<shipping_order_detail>(), null, null, null, null, null, new List<shipping_pick_detail>(),
                        pickFilter: n => batchLineIds.Contains(n.ORDER_LINE_ID.Value) && n.PICKED_QTY > 0,
                        detailFilter: n => orderLineIds.Contains(n.LINE_ID));
                }
                // 处理库存属性
                shippingRelatedData.FillLotAttr(new List<lot_attribute>());
                shippingRelatedData.FillInvLot(new List<inv_lot>());
                // Fill replaces the cache contents per batch, so Register must follow Fill before
                // any Get call.
                shippingRelatedData.Register(shippingOrderId);
                if (shippingRelatedData.GetOrder() != null)
                {
                    // SKU rules are cached here so that GetSkuRule can decide serial handling for
                    // each line in the loop below.
                    ownerInfo.CacheOutboundSkuInfos(shippingRelatedData.GetOrder().SKU_OWNER_ID ?? shippingRelatedData.GetOrder().OWNER_ID,
                   shippingRelatedData.GetDetailSkuIds());
                }
            }
            );
            #endregion



            batchProcess.LoopBatch<List<shipping_pick_detail>>(
            (data) =>
            {
                // All picks in one group share an order line, so the first pick identifies the
                // detail.
                shipping_order_detail detail = shippingRelatedData.GetDetail(data.First().ORDER_LINE_ID.GetValueOrDefault());

                #region 处理出库数据
                UnitOfWorkWrap.Trackings(data);
                UnitOfWorkWrap.Tracking(detail);
                shippingProc.SetProcessData(data);
                shippingProc.Exceute(shippingOrderId);
                // The owner fallback here tests for blank, not null. For example, SKU_OWNER_ID ""
                // falls back to OWNER_ID here, but "" would be kept by the ?? used when ownerId is
                // built.
                if (ownerInfo.GetSkuRule(!string.IsNullOrWhiteSpace(detail.SKU_OWNER_ID) ? detail.SKU_OWNER_ID : detail.OWNER_ID, detail.SKU_ID).IS_SERIAL == "Y")
                {
                    serialServiceNew.SetProcessData(shippingProc.Histories);
                    // 将序列号变更为已出库
                    List<shipping_serial_detail_history> serials = UnitOfWorkWrap.UnitOfWork.DataContext.shipping_serial_detail_history.Where(w => w.SHIPPING_ORDER_ID == shippingOrderId && w.ORDER_LINE_ID == detail.LINE_ID && w.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New).ToList();
                    // Histories from this run are set first, then the still-new serial records of
                    // this line. ShippingNew moves those serials to shipped.
                    serialServiceNew.SetProcessData(serials);
                    serialServiceNew.ShippingNew();

                }
                #endregion
                // The quantity shipped by this batch is handed back to LoopBatch.
                return shippingProc.TotalShippedQty;
            }
            );
            return 0;
        }
#endif

        /// <summary>
        /// The pick ids of the order still to ship: its pick rows with picked quantity above zero.
        /// </summary>
        private IQueryable<string> DBWhere(ShippingOrderOptions options, string shippingOrderId)
        {
            return UnitOfWorkWrap.UnitOfWork.DataContext.shipping_pick_detail
                .Where(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.PICKED_QTY > 0)
                .Select(n => n.PICK_ID);
        }

        /// <summary>按仓库+库存组织+业务ID 查询出库单明细: the details of the given orders.</summary>
        private List<shipping_order_detail> BatchGetAllShippingOrderDetails(List<string> shippingOrderIds)
        {
            return UnitOfWorkWrap.UnitOfWork.GetRepository().GetByQuery<shipping_order_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));
        }

        /// <summary>The details of one order.</summary>
        private List<shipping_order_detail> BatchGetShippingOrderDetails(string shippingOrderId)
        {
            return BatchGetAllShippingOrderDetails(new List<string> { shippingOrderId });
        }

        /// <summary>
        /// Refreshes the status of each wave the shipped orders belong to (as the wave and order
        /// services do through OutboundCommonMethod.UpdateWaveStatus).
        /// </summary>
        private void UpdateWaveStatus(List<string> waveIds)
        {
            var commonMethod = this.Unity.Resolve<SCM.WMS7.Service.Outbound.OutboundCommonMethod>();
            foreach (var waveId in waveIds)
            {
                commonMethod.UpdateWaveStatus("", waveId, CommonMethod.GetWh(this.Unity), this.Unity, true);
            }
        }
    }
}
