/*
 * Back-fills daily inventory snapshot rows (inventory_history) when a receipt's or shipping
 * order's actual date differs from its plan date. It also prices value-added charges against
 * contract rates, records labor statistics from work orders, tags snapshots with a billing id and
 * counts empty storage locations per SKU zone and area. The batch snapshot methods first narrow
 * the order ids by status and load related rows through the receipt or shipping-order caches. They
 * then handle each order in its own try block, so a failure is reported in that order's SyncResult
 * and the loop goes on. Finished orders get UDF32 = "Y", and a rerun skips any order already
 * carrying that flag. The charge methods hold a named lock keyed by order id and commit once after
 * every charge line is saved.
 */
using Autofac;
using AutoMapper;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.Configration.IService;
using SCM.Contract.RoleManage.DTO.TT;
using SCM.Contract.WebWork;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.RoleManage.ISerivce;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Mivirio;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.CustomsDeclaration.Mivirio;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit.Mivirio;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Search.Mivirio;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.ExpressContext;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.CustomsDeclaration.Mivirio;
using SCM.WMS7.Service.CustomsDeclaration.Mivirio.DeviceEvent;
using SCM.WMS7.Service.CustomsDeclaration.Mivirio.InvCount;
using SCM.WMS7.Service.CustomsDeclaration.Mivirio.Putaway;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.Billing;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MivirioService : BaseService, IMivirioService, Common.ApplicationService.IAppService
    {
        /// <summary>
        /// Work context used to resolve BillingService and VasChargeService and to read the
        /// warehouse id for locks.
        /// </summary>
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Unit of work committed directly with Commit(true) by the invoice-id update and the
        /// inventory-count flagging.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        private DTO_LOGIN_USER_INFO _user;
        private WHConfigQueryDTO _whModel;
        /// <summary>
        /// Wrapper whose ProhibitCommit/ResetCommit/Commit sequence groups each order's or charge
        /// batch's writes into one commit.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
        /// <summary>
        /// Filled for a set of receipt ids, then Register(orderId) chooses the order whose
        /// GetOrder, GetUdf and GetRDHs results are read next.
        /// </summary>
        private Common.Cache.CacheReceiptRelatedData cacheReceiptRelatedData;
        /// <summary>
        /// Used the same way for shipping orders: Fill once per batch, then Register per order
        /// before GetOrder, GetUdf, GetPicks and GetShippingHistoryDetails.
        /// </summary>
        private Common.Cache.CacheShippingOrderRelatedData cacheShippingOrderRelatedData;
        /// <summary>
        /// SKUs must be added with AddSkus before GetSku and GetSkuRule are read for them while
        /// building snapshot rows.
        /// </summary>
        private Common.CacheOwnerInfo cacheOwnerInfo;
        private ISkuPackService skuPackService;
        private ReceiptPutawayProcess deviceTaskProcess;
        private ReceiptPutawayProcess receiptPutawayProcess;
        /// <summary>
        /// Holds the Location and LpnData that IsReturnOrignalLoc and CheckPutdowPortLoc inspect,
        /// so it must be loaded before either is called.
        /// </summary>
        private MivirioCommonProcess mivirioCommonProcess;
        /// <summary>LPN_UDF5 marker of a pallet taken down for counting (set by MivirioInvCountAdditionalProcess).</summary>
        private const string invCountPutdown = "盘点下架";
        private MivirioInvCountProcess invCountProcess;
        /// <summary>
        /// Inventory count id used by BeforeInvCountDeviceTask to reload the launched detail lines.
        /// </summary>
        private string invCountId;
        private string invCountDetailType;
        /// <summary>
        /// Output-port location written into INV_COUNT_UDF3 and named in the zone error of
        /// CheckPutdowPortLoc.
        /// </summary>
        private string putdownPortLoc;
        private List<vinventory_location> needMoveInv;
        private List<inv_count_detail> currentLaunchDetail;
        private device_interactive_task deviceTask;
        private ILpnService lpnService;
        private ILocationService locService;
        private lpn updateLpn;
        private location srcLocation;
        private location destLocation;

        /// <summary>
        /// Resolves the login user on first access and reuses the cached value afterwards.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (this._user == null)
                {
                    this._user = UserContext.GetLoginUser();
                }

                return this._user;
            }
        }

        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            get
            {
                return this._unitofWork;
            }
        }

        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get
            {
                return this._unitofWorkWrap;
            }

        }
        /// <summary>
        /// 验证计划日期
        /// </summary>
        /// <param name="planDate"></param>
        private void CheckPlanDate(string planDate)
        {
            if (string.IsNullOrEmpty(planDate))
            {
                throw new BusinessException("计划日期不能为空,请检查!".R());
            }
            // Only the success of the parse matters here; the parsed value in date is discarded,
            // so any string DateTime.TryParse accepts in the current culture passes.
            DateTime date = DateTime.Now;
            if (!DateTime.TryParse(planDate, out date))
            {
                throw new BusinessException("计划日期格式有误,请检查!".R());
            }

        }
        /// <summary>
        /// 验证实收日期
        /// </summary>
        /// <param name="receiptDate"></param>
        private void CheckReceiptDate(DateTime? receiptDate)
        {
            // Throws when the nullable date is missing. The outbound reduction also uses this
            // check for each line's SHIPPED_DATE, so the receipt-date message is raised there too.
            if (!receiptDate.HasValue)
            {
                throw new BusinessException("实收日期不能为空,请检查!".R());
            }
        }
        /// <summary>
        /// 过滤出库单
        /// </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        private List<string> FilterShippingOrder(List<string> orderIds)
        {
            // Cancelled and closed shipping orders are dropped; the returned list holds only ids
            // that exist and are in another status, so unknown ids vanish silently.
            List<int> invalidStatus = new List<int>() { OrderStatus.Cancelled, OrderStatus.Closed };

            return this._repo.GetQueryableByQuery<shipping_order>(x => !invalidStatus.Contains(x.ORDER_STATUS_SC) && orderIds.Contains(x.SHIPPING_ORDER_ID), false)
                .Select(c => c.SHIPPING_ORDER_ID).ToList();
        }
        /// <summary>
        /// 过滤入库单
        /// </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        private List<string> FilterReceiptOrder(List<string> orderIds)
        {
            // Same filter for receipts: closed and cancelled receipts are removed, along with ids
            // that match no receipt.
            List<int> invalidStatus = new List<int>() { ReceiptStatus.Closed, CommonStatus.Cancelled };

            return this._repo.GetQueryableByQuery<receipt>(x => !invalidStatus.Contains(x.RECEIPT_STATUS_SC) && orderIds.Contains(x.RECEIPT_ID), false)
                .Select(c => c.RECEIPT_ID).ToList();
        }
        /// <summary>
        /// 入库补录库存快照
        /// </summary>
        /// <param name="_orderIds"></param>
        /// <returns></returns>
        public List<SyncResult> ReceiptAdditionRecordInventoryHistory(List<string> _orderIds)
        {
            // Returns one SyncResult per surviving order. When every id is filtered out, a single
            // failed result carries all input ids joined by commas.
            List<SyncResult> results = new List<SyncResult>();
            List<receipt_detail_history> rdhs = new List<receipt_detail_history>();
            List<receipt> receipts = new List<receipt>();
            var orderIds = FilterReceiptOrder(_orderIds);

            if (StringHelper.IsEmpty(orderIds))
            {
                results.Add(new SyncResult()
                {
                    DATA_ID = string.Join(",", _orderIds),
                    IS_OK = "N",
                    ERROR_MSG = "未匹配到非关闭或者开放的入库单".R()
                });

                return results;
            }

            // Loads receipts and their receipt_detail_history rows for all surviving ids in one
            // pass; the other related collections are not requested.
            cacheReceiptRelatedData.Fill(orderIds, receipts, null, null, null, null, null, null, null, rdhs);
            receipts.CheckListExists(Tips.入库单);

            foreach (var orderId in orderIds)
            {
                var rt = new SyncResult
                {
                    IS_OK = "N",
                    DATA_ID = orderId
                };

                try
                {
                    // Register must come before GetOrder, GetUdf and GetRDHs so they return this
                    // order's data and not the previous one's.
                    cacheReceiptRelatedData.Register(orderId);
                    var orderModel = cacheReceiptRelatedData.GetOrder();
                    orderModel.CheckExists(Tips.入库单);

                    var orderUdfModel = cacheReceiptRelatedData.GetUdf();

                    // R_UDF15 holds the plan date; it is parsed again when the snapshot rows are
                    // built, so an invalid value fails here first.
                    CheckPlanDate(orderUdfModel?.R_UDF15);
                    CheckReceiptDate(orderModel.RECEIPT_DATE);
                    var historyDetails = cacheReceiptRelatedData.GetRDHs();
                    historyDetails.CheckListExists(Tips.收货明细历史数据);

                    // An order already flagged "Y" counts as success with a note and writes
                    // nothing, which makes a rerun of the same batch harmless.
                    if (!string.IsNullOrEmpty(orderUdfModel?.R_UDF32))
                    {
                        if (orderUdfModel?.R_UDF32 == "Y")
                        {
                            rt.IS_OK = "Y";
                            rt.ERROR_MSG = "已补录过".R();
                            results.Add(rt);
                            continue;
                        }
                    }

                    // Commits are held back while rows are built and inserted, then released just
                    // before the single Commit below. The snapshot rows and the R_UDF32 flag
                    // therefore reach the database together.
                    _unitofWorkWrap.ProhibitCommit();
                    
                    // Snapshot rows are derived from the plan date, the date part of the actual
                    // receipt date, the order and its history lines.
                    var inventoryHistorys = OriginalReceiptAdditionRecordInventoryHistory(orderUdfModel?.R_UDF15, orderModel.RECEIPT_DATE.GetValueOrDefault().Date, orderModel, historyDetails);

                    SetDefaultData(orderModel.OWNER_ID, inventoryHistorys);

                    _unitofWorkWrap.Insert(inventoryHistorys);

                    // The flag is set before the commit, so it is saved in the same commit as the
                    // inserted rows; a failure above leaves it unset and the order is retried next
                    // time.
                    orderUdfModel.R_UDF32 = "Y";

                    _unitofWorkWrap.ResetCommit();
                    _unitofWorkWrap.Commit();
                    rt.IS_OK = "Y";
                }
                catch (Exception ex)
                {
                    // On any exception the pending work is reset, and the message becomes this
                    // order's ERROR_MSG with IS_OK left "N".
                    _unitofWorkWrap.Reset();
                    rt.ERROR_MSG = ex.Message;
                }
                results.Add(rt);
            }
            return results;
        }
        /// <summary>
        /// Lists every calendar day from startDate to endDate inclusive as yyyy-MM-dd strings. A
        /// start three days before the end gives four strings; a start after the end gives an empty
        /// list.
        /// </summary>
        private List<string> GetBetweenDays(DateTime startDate, DateTime endDate)
        {
            var dates = new List<string>();

            while (startDate <= endDate)
            {
                dates.Add(startDate.ToString("yyyy-MM-dd"));
                startDate = startDate.AddDays(1);
            }

            return dates;
        }

        /// <summary>
        /// Whole days between the two dates with time of day ignored, never below 1. Shipped on the
        /// 10th after receipt on the 7th gives 3; the same day or a later receipt gives 1.
        /// </summary>
        private int GetDays(DateTime endDate, DateTime startDate)
        {
            int days = (endDate.Date - startDate.Date).Days;
            if (days <= 0)
            {
                days = 1;
            }

            return days;
        }
        /// <summary>
        /// 检验出库状态
        /// </summary>
        /// <param name="order"></param>
        private void CheckOrderStatus(shipping_order order)
        {
            // Passes a shipped order, or a closed order whose TOTAL_SHIPPED_QTY is above zero; a
            // closed order with null or zero shipped qty is rejected like any other status.
            if (order.ORDER_STATUS_SC != OrderStatus.Shipped && (order.ORDER_STATUS_SC != OrderStatus.Closed || !(order.TOTAL_SHIPPED_QTY > 0)))
            {
                throw new BusinessException(("订单" + order.SHIPPING_ORDER_ID + "必须是发货或者关闭状态,请检查!").R());
            }
        }
        /// <summary>
        /// 检验库存快照数量是否足够
        /// </summary>
        private void CheckInventoryHistoryQtyEnough(decimal invHistoryQty, decimal shippedQty, string tips = "")
        {
            // The tips prefix names the day, owner and SKU so the error shows which snapshot group
            // ran short.
            if (invHistoryQty < shippedQty)
            {
                throw new BusinessException((tips + "库存快照数量小于发货数量,无法扣减,请检查!").R());
            }
        }

        /// <summary>
        /// Subtracts each shipped line from the snapshots of every day after the plan date up to
        /// that line's shipped date. It walks day by day, and within a day the matching rows are
        /// drawn down in list order.
        /// </summary>
        private void ReduceOutboundAdditionRecordInventoryHistory(DateTime date, DateTime actualDate, List<shipping_detail_history> historys, List<inventory_history> inventoryHistorys)
        {
            foreach (var historyItem in historys)
            {
                CheckReceiptDate(historyItem.SHIPPED_DATE);
                DateTime tmpDate = historyItem.SHIPPED_DATE.GetValueOrDefault().Date;

                // Starts the day after the plan date, because the plan-date snapshot already
                // reflects the shipment; only later days are reduced.
                DateTime prefixDate = date.AddDays(1);
                while (prefixDate <= tmpDate)
                {
                    var tips = $"当天[{prefixDate}],货主[{historyItem.OWNER_ID}],货品[{historyItem.SKU_ID}]";
                    // Rows matching this day, owner and SKU form one pool that must exist and
                    // together hold at least the shipped qty before anything is changed.
                    var tmpInventoryHistorys = inventoryHistorys.Where(p => p.INV_DAY_NEW == prefixDate && p.OWNER_ID == historyItem.OWNER_ID && p.SKU_ID == historyItem.SKU_ID).ToList();

                    CheckCurrentDateInventoryHistorysExists(tmpInventoryHistorys, tips);
                    CheckInventoryHistoryQtyEnough(tmpInventoryHistorys.Sum(p => p.INV_QTY).GetValueOrDefault(), historyItem.SHIPPED_QTY.GetValueOrDefault(), tips);

                    decimal trueValue = historyItem.SHIPPED_QTY.GetValueOrDefault();
                    // Greedy draw-down: shipped 10 against rows holding 4 and 8 takes 4 from the
                    // first (leaving 0) and 6 from the second (leaving 2), then stops.
                    foreach (var tempInventoryHistory in tmpInventoryHistorys)
                    {
                        // Rows already at zero or below are skipped, so they are not touched
                        // again.
                        if (tempInventoryHistory.INV_QTY.GetValueOrDefault() <= 0) { continue; }

                        decimal minValue = Math.Min(trueValue, tempInventoryHistory.INV_QTY.GetValueOrDefault());

                        tempInventoryHistory.INV_QTY = CommonMethod.GetDecReduce(tempInventoryHistory.INV_QTY, minValue);

                        // A row drained to zero has its weights and volume cleared and IS_BILLING
                        // set to "T", so its figures no longer reflect stock.
                        if (tempInventoryHistory.INV_QTY == 0)
                        {
                            tempInventoryHistory.TOTAL_NET_WEIGHT = 0;
                            tempInventoryHistory.TOTAL_GROSS_WEIGHT = 0;
                            tempInventoryHistory.TOTAL_VOLUME = 0;

                            tempInventoryHistory.IS_BILLING = "T";
                        }

                        this.AutoFillModelData(tempInventoryHistory);

                        // Updates go through _repo on the tracked rows, so they are saved by the
                        // Commit in the calling loop.
                        this._repo.Update<inventory_history>(tempInventoryHistory);

                        trueValue = CommonMethod.GetDecReduce(trueValue, minValue);

                        if (trueValue <= 0)
                        {
                            break;
                        }
                    }

                    prefixDate = prefixDate.AddDays(1);
                }
            }
        }

        /// <summary>
        /// Throws when no snapshot rows were found; the optional tips prefix names the day, owner
        /// and SKU.
        /// </summary>
        private void CheckCurrentDateInventoryHistorysExists(List<inventory_history> historys, string tips = "")
        {
            if (historys == null || !historys.Any())
            {
                throw new BusinessException((tips + "库存快照还未生成,无法扣减,请检查!").R());
            }

        }
        /// <summary>
        /// 出库补录库存快照
        /// </summary>
        /// <param name="_orderIds"></param>
        /// <returns></returns>
        public List<SyncResult> OubboundAdditionRecordInventoryHistory(List<string> _orderIds)
        {
            // Same per-order pattern as the receipt back-fill. When the actual ship date is
            // earlier than the plan date, missing snapshot rows are added; when it is later,
            // existing snapshots are reduced.
            List<SyncResult> results = new List<SyncResult>();
            var shippingHistoryDetails = new List<shipping_detail_history>();
            List<shipping_order> orders = new List<shipping_order>();
            var picks = new List<shipping_pick_detail>();
            var orderIds = FilterShippingOrder(_orderIds);

            if (StringHelper.IsEmpty(orderIds))
            {
                results.Add(new SyncResult()
                {
                    DATA_ID = string.Join(",", _orderIds),
                    IS_OK = "N",
                    ERROR_MSG = "未匹配到非关闭或者开放的出库单".R()
                });

                return results;
            }

            // Loads shipping orders, their pick details and their shipping history lines for all
            // surviving ids in one pass.
            cacheShippingOrderRelatedData.Fill(orderIds, orders, null, null, null, null, null, null, null, null, picks, shippingHistoryDetails);
            orders.CheckListExists(Tips.出库单);

            foreach (var orderId in orderIds)
            {
                var rt = new SyncResult
                {
                    IS_OK = "N",
                    DATA_ID = orderId
                };

                try
                {
                    cacheShippingOrderRelatedData.Register(orderId);
                    var orderModel = cacheShippingOrderRelatedData.GetOrder();
                    orderModel.CheckExists(Tips.出库单);

                    var shippingOrderUdfModel = cacheShippingOrderRelatedData.GetUdf();
                    // Only shipped orders, or closed orders with a positive shipped qty, can be
                    // back-filled.
                    CheckOrderStatus(orderModel);
                    CheckPlanDate(shippingOrderUdfModel?.SO_UDF15);
                    CheckReceiptDate(orderModel.ACTUAL_SHIP_DATE);

                    var historyDetails = cacheShippingOrderRelatedData.GetShippingHistoryDetails();
                    historyDetails.CheckListExists(Tips.出库明细历史数据);

                    if (!string.IsNullOrEmpty(shippingOrderUdfModel?.SO_UDF32))
                    {
                        // An order already flagged "Y" is reported as success without changes.
                        if (shippingOrderUdfModel?.SO_UDF32 == "Y")
                        {
                            rt.IS_OK = "Y";
                            rt.ERROR_MSG = "已补录过".R();
                            results.Add(rt);
                            continue;
                        }
                    }

                    var actualDate = orderModel.ACTUAL_SHIP_DATE.GetValueOrDefault().Date;
                    // SO_UDF15 was validated by CheckPlanDate, so Parse succeeds here; both dates
                    // are compared by date part only.
                    var planDate = DateTime.Parse(shippingOrderUdfModel?.SO_UDF15).Date;

                    // Equal dates need neither adding nor reducing, so the loop moves to the next
                    // order without setting SO_UDF32 or adding an entry to results.
                    if (actualDate == planDate)
                    {
                        continue;
                    }

                    // Cancelled and closed history lines are left out of both the added rows and
                    // the reduction.
                    historyDetails = historyDetails.Where(x => x.ORDER_STATUS_SC != OrderStatus.Cancelled && x.ORDER_STATUS_SC != OrderStatus.Closed).ToList();

                    //补录
                    if (actualDate < planDate)
                    {
                        // Pick details supply the location for each added row through the history
                        // line's PICK_ID.
                        var tmpPicks = cacheShippingOrderRelatedData.GetPicks();

                        // Rows are built for every day after the actual ship date up to the plan
                        // date, each holding the shipped qty.
                        var inventoryHistorys = OriginalOutboundAdditionRecordInventoryHistory(shippingOrderUdfModel?.SO_UDF15, orderModel.ACTUAL_SHIP_DATE.GetValueOrDefault().Date, orderModel, historyDetails, tmpPicks);

                        SetDefaultData(orderModel.OWNER_ID, inventoryHistorys);

                        _unitofWorkWrap.Insert(inventoryHistorys);

                        rt.ERROR_MSG = "补录成功".R();
                    }
                    //冲减
                    else
                    {
                        //只需要冲减区间覆盖到当前出库之后的货主和货主下所有的货品即可
                        //检验区间行所有相关库存是否存在
                        //检验库存区间是否全部足够

                        QueryModel query = new QueryModel();

                        // Builds one condition pair per owner: OWNER_ID equals the owner and
                        // SKU_ID is among that owner's history SKUs. Both conditions in a pair
                        // share the OrGroup key "X,"+owner, so each owner has its own group.
                        foreach (var item in historyDetails.GroupBy(p => p.OWNER_ID).ToDictionary(k => k.Key, v => v.Select(s => s.SKU_ID).ToList()))
                        {
                            query.Items.Add(new ConditionItem()
                            {
                                Field = "OWNER_ID",
                                Method = QueryMethod.EqualTo,
                                Value = item.Key,
                                OrGroup = "X," + item.Key
                            });

                            query.Items.Add(new ConditionItem()
                            {
                                Field = "SKU_ID",
                                Method = QueryMethod.Contains,
                                Value = item.Value.ToArray(),
                                OrGroup = "X," + item.Key
                            });
                        }
                        // Loads snapshot rows after the plan date up to and including the actual
                        // ship date, restricted by the owner/SKU groups above. Rows are tracked
                        // (second argument false) so the reduction can update them.
                        var tmpInventoryHistorys = this._repo.GetQueryableByQuery<inventory_history>(p => p.INV_DAY_NEW > planDate && p.INV_DAY_NEW <= actualDate, false).Where(query).ToList();

                        //实际冲减只需要考虑实际日期中的快照库存
                        CheckCurrentDateInventoryHistorysExists(tmpInventoryHistorys.Where(p => p.INV_DAY_NEW == actualDate).ToList());

                        // Per-day existence and sufficiency checks happen inside the reduction, so
                        // a shortage on any day throws and the order fails as a whole.
                        ReduceOutboundAdditionRecordInventoryHistory(planDate, actualDate, historyDetails, tmpInventoryHistorys);

                        rt.ERROR_MSG = "冲减成功".R();
                    }

                    // The UDF is loaded through the cache; setting the flag here lets the
                    // following Commit save it with the added or reduced rows.
                    shippingOrderUdfModel.SO_UDF32 = "Y";

                    _unitofWorkWrap.ResetCommit();
                    _unitofWorkWrap.Commit();
                    rt.IS_OK = "Y";
                }
                catch (Exception ex)
                {
                    // The error is logged with the order id before the pending work is reset and
                    // the message is stored in the result.
                    LogEx.LogError(("OubboundAdditionRecordInventoryHistory|" + orderId).R(), ex);
                    _unitofWorkWrap.Reset();
                    rt.ERROR_MSG = ex.Message;
                }

                results.Add(rt);
            }
            return results;
        }
        /// <summary>
        /// 出库补录库存快照
        /// </summary>
        /// <returns></returns>
        private List<inventory_history> OriginalOutboundAdditionRecordInventoryHistory(string date,
            DateTime receiptDate, shipping_order order, List<shipping_detail_history> historys, List<shipping_pick_detail> picks)
        {
            // receiptDate is the date part of the actual ship date. Rows start the next day and
            // run to the plan date, so actual on the 5th and plan on the 8th gives the 6th, 7th
            // and 8th.
            DateTime planDate = receiptDate.AddDays(1);

            DateTime endDate = DateTime.Parse(date).Date;

            // Registers the distinct SKUs of the history lines so GetSku and GetSkuRule can return
            // them inside the loop.
            cacheOwnerInfo.AddSkus(order.OWNER_ID, historys.Select(p => p.SKU_ID).Distinct().ToArray());

            var inventoryHistorys = new List<inventory_history>();

            while (planDate <= endDate)
            {
                // Each history line yields one row per day, so three days and two lines give six
                // rows.
                foreach (var item in historys)
                {
                    var ih = new inventory_history();

                    // Fields shared with the history line are copied first; the assignments below
                    // then override the snapshot-specific ones.
                    ih = item.MapData(ih);

                    ih.GUID = Guid.NewGuid().ToString("N");
                    ih.INV_DAY = planDate.ToString("yyyy-MM-dd");
                    // INV_DAY and INV_DAY_NEW carry the same day, once as a yyyy-MM-dd string and
                    // once as a midnight DateTime.
                    ih.INV_DAY_NEW = Convert.ToDateTime(planDate.ToString("yyyy-MM-dd"));
                    ih.STORAGE_GEN_MODE = StorageGenMode.DailyInv;
                    ih.IS_BILLING = "N";
                    ih.INV_QTY = item.SHIPPED_QTY;
                    // INV_DAYS is the whole-day span from the line's receipt date to its shipped
                    // date, at least 1.
                    ih.INV_DAYS = this.GetDays(item.SHIPPED_DATE.GetValueOrDefault(), item.RECEIPT_DATE.GetValueOrDefault());
                    ih.RECEIPT_DATE = order.ACTUAL_SHIP_DATE;

                    // Location comes from the pick detail with the same PICK_ID; without a match
                    // LOC stays null.
                    ih.LOC = picks.FirstOrDefault(p => p.PICK_ID == item.PICK_ID)?.LOC;
                    ih.LPN_ID = item.TO_LPN_ID;
                    ih.CASE_ID = item.TO_CASE_ID;

                    var sku = cacheOwnerInfo.GetSku(order.OWNER_ID, item.SKU_ID, false);

                    // Each total is the SKU's unit figure times the row qty and is left unset when
                    // the SKU or that figure is missing. For example, a net weight of 2 times 50
                    // units gives 100.
                    if (sku != null && sku.NET_WGT != null)
                    {
                        ih.TOTAL_NET_WEIGHT = sku.NET_WGT * ih.INV_QTY;
                    }

                    if (sku != null && sku.GROSS_WGT != null)
                    {
                        ih.TOTAL_GROSS_WEIGHT = sku.GROSS_WGT * ih.INV_QTY;
                    }

                    if (sku != null && sku.VOLUME != null)
                    {
                        ih.TOTAL_VOLUME = sku.VOLUME * ih.INV_QTY;
                    }

                    decimal boxQty;
                    decimal handerQty;

                    if (sku != null)
                    {
                        this.skuPackService.Init(sku.PACK_ID);

                        // Quantities of pack details "4" and "3" become divisors. Qty 100 with a
                        // pack qty of 40 gives 2.5; a missing or zero pack qty gives 0 instead of
                        // dividing.
                        boxQty = this.skuPackService.GetPackDetail("4")?.PACK_QTY ?? 0;
                        handerQty = this.skuPackService.GetPackDetail("3")?.PACK_QTY ?? 0;

                        ih.LPN_QTY = boxQty == 0 ? 0 : decimal.Round(ih.INV_QTY.GetValueOrDefault() / boxQty, 2);
                        ih.CASE_QTY = handerQty == 0 ? 0 : decimal.Round(ih.INV_QTY.GetValueOrDefault() / handerQty, 2);
                    }
                    else
                    {
                        ih.LPN_QTY = 0;
                        ih.CASE_QTY = 0;
                    }

                    ih.PACK_ID = sku?.PACK_ID;

                    var rule = cacheOwnerInfo.GetSkuRule(order.OWNER_ID, item.SKU_ID);

                    // Free storage days default to 0 and take the owner's SKU rule value when one
                    // is set.
                    ih.FREE_STORAGE_DAYS = 0;
                    if (rule != null && rule.FREE_STORAGE_DAYS != null)
                    {
                        ih.FREE_STORAGE_DAYS = rule.FREE_STORAGE_DAYS;
                    }

                    ih.AVAILABLE_QTY = 0;

                    // Audit fields copied from the history line are cleared before
                    // AutoFillModelData runs on the new row.
                    ih.CREATED_BY = null;
                    ih.CREATED_DATE = null;

                    ih.UPDATED_BY = null;
                    ih.UPDATED_DATE = null;

                    this.AutoFillModelData(ih);
                    inventoryHistorys.Add(ih);
                }
                planDate = planDate.AddDays(1);
            }

            return inventoryHistorys;
        }

        /// <summary>
        /// Returns one page of fee-detail view rows chosen by the search parameters.
        /// </summary>
        public List<v_mivirio_fee_detail> GetChargeTypeDetails(SearchParameters searchParameters)
        {
            return this._repo.GetByPage<v_mivirio_fee_detail>(searchParameters).ToList();
        }

        private void CheckPriceMethodExists(billing_price_method priceMothod)
        {
            if (priceMothod == null)
            {
                throw new BusinessException("计价方式不存在或已删除,请检查!".R());
            }
        }
        private void CheckVasChargeExists(List<vas_charge_detail> vasChargeDetails)
        {
            // Throws when the list is null or empty.
            if (vasChargeDetails == null || !vasChargeDetails.Any())
            {
                throw new BusinessException("增值单明细不存在或已删除,请检查!".R());
            }
        }
        private void CheckVasChargeExists(vas_charge vasCharge)
        {
            if (vasCharge == null)
            {
                throw new BusinessException("增值单不存在或已删除,请检查!".R());
            }
        }

        /// <summary>
        /// Chooses the lock name, the order DTO used for rate matching and the UDF update by
        /// business type. "Inbound" uses receipts, "Outbound" uses shipping orders, and any other
        /// value saves nothing.
        /// </summary>
        public void SaveVasCharge(string ownerId, string orderId, List<CHARGE_DETAIL> details, string billingBusinessTypeSc)
        {
            var chargeCategory = "BillingReceiptCharge";

            switch (billingBusinessTypeSc)
            {
                case "Inbound":
                    chargeCategory = "BillingReceiptCharge";
                    // The cache is filled and registered for just this order so BuildDTO returns
                    // its data for rate queries.
                    cacheReceiptRelatedData.Fill(new List<string>() { orderId });
                    cacheReceiptRelatedData.Register(orderId);
                    var orderDto = cacheReceiptRelatedData.BuildDTO();
                    // The lock name passed as operation is "BillingReceiptCharge";
                    // UpdateReceiptUdf runs after all charges are saved and before the commit.
                    SaveVasCharge(ownerId, orderId, details, billingBusinessTypeSc, chargeCategory, orderDto, UpdateReceiptUdf);
                    break;
                case "Outbound":
                    chargeCategory = "BillingShippingCharge";

                    cacheShippingOrderRelatedData.Fill(new List<string>() { orderId });
                    cacheShippingOrderRelatedData.Register(orderId);

                    var shippingOrderDto = cacheShippingOrderRelatedData.BuildOrderDTO();
                    SaveVasCharge(ownerId, orderId, details, billingBusinessTypeSc, chargeCategory, shippingOrderDto, UpdateShippingOrderUdf);
                    break;
                default:
                    chargeCategory = "BillingReceiptCharge";
                    break;
            }
        }

        /// <summary>
        /// Sets R_UDF10 to "Y" on the receipt's UDF row; it runs inside the charge transaction, so
        /// it is saved only if every charge line succeeds.
        /// </summary>
        private void UpdateReceiptUdf(string orderId)
        {
            var udf = this._repo.Get<receipt_udf>(p => p.RECEIPT_ID == orderId);
            udf.R_UDF10 = "Y";
            this._repo.Update(udf);
        }

        /// <summary>
        /// Same for shipping orders through SO_UDF10.
        /// </summary>
        private void UpdateShippingOrderUdf(string orderId)
        {
            var udf = this._repo.Get<shipping_udf>(p => p.SHIPPING_ORDER_ID == orderId);
            udf.SO_UDF10 = "Y";
            this._repo.Update(udf);
        }

        /// <summary>
        /// Writes each entry as "key:value" into properties prefix1, prefix2 and so on, in
        /// dictionary order. With prefix VAS_CHARGE_UDF, {A:1, B:2} gives VAS_CHARGE_UDF1 = "A:1"
        /// and VAS_CHARGE_UDF2 = "B:2". An entry whose numbered property does not exist is skipped.
        /// </summary>
        private void RecordChargeItems<T>(T TDto, Dictionary<string, string> chargeItems, string prefix)
        {
            if (chargeItems == null)
            {
                return;
            }

            if (!chargeItems.Any())
            {
                return;
            }

            for (int i = 0; i < chargeItems.Count; i++)
            {
                var property = ReflectionTool.GetPropertyInfoFromCache(TDto.GetType(), $"{prefix}{i + 1}");

                if (property != null)
                {
                    var tmp = chargeItems.ElementAt(i);

                    property.SetValue(TDto, tmp.Key + ":" + tmp.Value);
                }
            }
        }
        /// <summary>
        /// Exactly one contract rate must remain: none and more than one each throw with the charge
        /// type in the message.
        /// </summary>
        private void CheckContractRateCharges(List<v_contract_rate_charge> charges, string chargeTypeSc)
        {
            if (charges == null || !charges.Any())
            {
                throw new BusinessException(("费用类型" + chargeTypeSc + "未匹配到符合提交的合同费率信息,请检查!").R());
            }

            if (charges.Count > 1)
            {
                throw new BusinessException(("费用类型" + chargeTypeSc + "匹配到多条合同费率信息,请检查!").R());
            }

        }

        /// <summary>
        /// Throws when no rate level fits the charge quantity for this rate.
        /// </summary>
        private void CheckRatePriceExists(billing_rate_detail ratePrice, string rateId, string chargeTypeSc)
        {
            if (ratePrice == null)
            {
                throw new BusinessException(("费用类型" + chargeTypeSc + "费率" + rateId + "未匹配到符合条件的费率明细,请检查!").R());
            }
        }

        /// <summary>
        /// With no rates or no charge items the list passes through unchanged. Otherwise a rate is
        /// kept only when its BR_UDF key/value pairs match the charge items exactly, so a rate with
        /// no pairs is dropped.
        /// </summary>
        private List<v_contract_rate_charge> FilterContractRateCharges(List<v_contract_rate_charge> contractRateCharges, Dictionary<string, string> chargeItems)
        {
            if (contractRateCharges == null || !contractRateCharges.Any())
            {
                return contractRateCharges;
            }
            if (chargeItems == null || !chargeItems.Any())
            {
                return contractRateCharges;
            }

            List<v_contract_rate_charge> result = new List<v_contract_rate_charge>();
            foreach (var item in contractRateCharges)
            {
                var rateItems = GetRateItems(item);

                if (rateItems != null && rateItems.Any() && DictionaryEquals(rateItems, chargeItems))
                {
                    result.Add(item);
                }
            }

            return result;
        }

        /// <summary>
        /// First rejects any key found in only one dictionary, then compares values per key with
        /// ordinal string equality; order does not matter.
        /// </summary>
        private bool DictionaryEquals(Dictionary<string, string> dic1, Dictionary<string, string> dic2)
        {
            //判断Count是否相等
            if (dic2.Where(x => !dic1.ContainsKey(x.Key)).Union(dic1.Where(x => !dic2.ContainsKey(x.Key))).ToDictionary(x => x.Key, x => x.Value).Count > 0) { return false; }
            //判断 每个key,value都相等
            foreach (var keyValue in dic1)
            {
                //判断key不存在的情况
                if (!dic2.ContainsKey(keyValue.Key)) { return false; }
                if (dic2[keyValue.Key] != keyValue.Value) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Reads BR_UDF1 to BR_UDF5 as "key:value" pairs. "grade:A" becomes grade→A, an entry
        /// without a colon is ignored, a third segment is dropped and the first occurrence of a key
        /// wins.
        /// </summary>
        private Dictionary<string, string> GetRateItems(v_contract_rate_charge item)
        {
            var values = item.GetFieldValues("BR_UDF1", "BR_UDF2", "BR_UDF3", "BR_UDF4", "BR_UDF5");

            if (values == null || !values.Any())
            {
                return new Dictionary<string, string>();
            }

            Dictionary<string, string> pairs = new Dictionary<string, string>();
            foreach (var itm in values)
            {
                // RemoveEmptyEntries means ":A" yields only one part and is skipped.
                var pair = itm.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (pair.Count() >= 2 && !pairs.ContainsKey(pair[0]))
                {
                    pairs.Add(pair[0], pair[1]);
                }
            }
            return pairs;
        }

        /// <summary>
        /// Builds one statistics row per DTO from its work order and, when an order id is given,
        /// from the matching receipt or shipping order. All rows are inserted in one batch; any
        /// exception before the Commit leaves the whole batch unsaved.
        /// </summary>
        public void SaveLaborData(List<TTMivirioLaborDataStatisticsEditDTO> laborDataDtoList)
        {
            List<tt_mivirio_labor_data_statistics> lds = new List<tt_mivirio_labor_data_statistics>();

            var workOrderNos = laborDataDtoList.Select(p => p.WORK_ORDER_NO).Distinct().ToList();
            var orderIds = laborDataDtoList.Select(p => p.ORDER_ID).Distinct().ToList();

            // Existing rows for these work orders and orders are loaded once and used to reject
            // duplicates in the loop.
            List<tt_mivirio_labor_data_statistics> data = _repo.GetByQuery<tt_mivirio_labor_data_statistics>(p =>
                workOrderNos.Contains(p.WORK_ORDER_NO) && orderIds.Contains(p.ORDER_ID), asNoTracking: false);

            // Work orders are tracked so the IS_STATISTICS change below is saved by the Commit.
            List<tt_mivirio_work_order> workOrderDatas = _repo.GetByQuery<tt_mivirio_work_order>(p =>
                    workOrderNos.Contains(p.WORK_ORDER_NO), asNoTracking: false);

            var receiptIds = laborDataDtoList.Where(n => n.OPERATION_METHOD == "入库").Select(p => p.ORDER_ID).Distinct().ToList();
            var shippingIds = laborDataDtoList.Where(n => n.OPERATION_METHOD == "出库").Select(p => p.ORDER_ID).Distinct().ToList();

            List<receipt> receiptModels = _repo.GetByQuery<receipt>(p =>
                receiptIds.Contains(p.RECEIPT_ID), asNoTracking: false);

            List<receipt_detail> receiptDetailModels = this._repo.GetByQuery<receipt_detail>(p =>
                receiptIds.Contains(p.RECEIPT_ID) && p.LINE_ID == 1, asNoTracking: false);

            List<shipping_order> shippingModels = _repo.GetByQuery<shipping_order>(p =>
                shippingIds.Contains(p.SHIPPING_ORDER_ID), asNoTracking: false);

            List<shipping_order_detail> shippingDetailModels = this._repo.GetByQuery<shipping_order_detail>(p =>
                shippingIds.Contains(p.SHIPPING_ORDER_ID) && p.LINE_ID == 1, asNoTracking: false);

            foreach (var laborData in laborDataDtoList)
            {
                var workOrderModel = workOrderDatas.FirstOrDefault(p => p.WORK_ORDER_NO == laborData.WORK_ORDER_NO);
                if (workOrderModel == null)
                {
                    throw new BusinessException("派工单号" + laborData.WORK_ORDER_NO + ",数据不存在或已删除");
                }

                BuildLaborWorkOrderData(laborData, workOrderModel);

                // Without an order id the row is filled from the work order alone: no duplicate
                // check, no order data and no job-hour calculation.
                if (!string.IsNullOrWhiteSpace(laborData.ORDER_ID))
                {
                    var curData = data.FirstOrDefault(p => p.WORK_ORDER_NO == laborData.WORK_ORDER_NO && p.ORDER_ID == laborData.ORDER_ID);
                    if (curData != null)
                    {
                        throw new BusinessException("派工单号" + laborData.WORK_ORDER_NO + ",订单" + laborData.ORDER_ID + ",数据已存在");
                    }

                    if (laborData.OPERATION_METHOD == "入库")
                    {
                        BuildReceiptData(laborData, receiptModels, receiptDetailModels);
                    }

                    if (laborData.OPERATION_METHOD == "出库")
                    {
                        BuildShippingData(laborData, shippingModels, shippingDetailModels);
                    }

                    // Job hours are the finish-minus-start span rounded to two decimals through
                    // "F2". For example, 2 h 30 min gives 2.50, and a missing date gives 0.
                    laborData.JOB_HOURS = decimal.Parse((laborData.FINISH_DATE - laborData.START_DATE).GetValueOrDefault().TotalHours.ToString("F2"));
                }

                // Marks the work order as counted; since it is tracked, this is saved with the
                // inserted rows.
                workOrderModel.IS_STATISTICS = 1;
                this.AutoFillModelData(laborData);
                var labormails = WmsAutoMapper.Mapper.Map<TTMivirioLaborDataStatisticsEditDTO, tt_mivirio_labor_data_statistics>(laborData);
                lds.Add(labormails);
            }

            if (lds.Any())
            {
                this._repo.BatchInsert<tt_mivirio_labor_data_statistics>(lds.ToArray());
            }

            UnitOfWorkWrap.Commit();
        }

        private void BuildShippingData(TTMivirioLaborDataStatisticsEditDTO laborData, List<shipping_order> shippingModels,
            List<shipping_order_detail> shippingDetailModels)
        {
            var shippingModel =
                shippingModels.FirstOrDefault(p =>
                    p.SHIPPING_ORDER_ID == laborData.ORDER_ID);
            if (shippingModel != null)
            {
                var shippingDetailModel =
                    shippingDetailModels.FirstOrDefault(p =>
                        p.SHIPPING_ORDER_ID == laborData.ORDER_ID && p.LINE_ID == 1);

                laborData.SKU_NAME = shippingDetailModel?.SKU_NAME;
                laborData.TOTAL_QTY = shippingModel?.TOTAL_ORDER_QTY;
                laborData.TOTAL_WEIGHT = shippingModel?.TOTAL_GROSS_WGT;
                laborData.EXTERNAL_ORDER_ID = shippingModel.EXTERNAL_ORDER_ID;
            }
        }

        /// <summary>
        /// Receipt counterpart: quantity is the expected total, and the external receipt id becomes
        /// EXTERNAL_ORDER_ID.
        /// </summary>
        private void
            BuildReceiptData(TTMivirioLaborDataStatisticsEditDTO laborData, List<receipt> receiptModels,
                List<receipt_detail> receiptDetailModels)
        {
            var receiptModel = receiptModels.FirstOrDefault(p => p.RECEIPT_ID == laborData.ORDER_ID);
            if (receiptModel != null)
            {
                var receiptDetailModel =
                    receiptDetailModels.FirstOrDefault(p => p.RECEIPT_ID == laborData.ORDER_ID && p.LINE_ID == 1);

                laborData.SKU_NAME = receiptDetailModel?.SKU_NAME;
                laborData.TOTAL_QTY = receiptModel.TOTAL_EXPECTED_QTY;
                laborData.TOTAL_WEIGHT = receiptModel.TOTAL_GROSS_WGT;
                laborData.EXTERNAL_ORDER_ID = receiptModel.EXTERNAL_RECEIPT_ID;
            }
        }

        /// <summary>
        /// Work-order values overwrite the DTO except SHIFT_TYPE and REMARK, which keep a non-empty
        /// value sent by the caller. START_DATE is set to the work order's SHIFT_DATE.
        /// </summary>
        private void BuildLaborWorkOrderData(TTMivirioLaborDataStatisticsEditDTO laborData, tt_mivirio_work_order workOrderModel)
        {
            laborData.LABOR_COMPANY = workOrderModel.LABOR_COMPANY;
            laborData.SHIFT_TYPE = string.IsNullOrEmpty(laborData.SHIFT_TYPE)
                ? workOrderModel.SHIFT_TYPE
                : laborData.SHIFT_TYPE;
            laborData.ASSIGNMENT_TEAM = workOrderModel.ASSIGNMENT_TEAM;
            laborData.ASSIGNMENT_CONTENT = workOrderModel.ASSIGNMENT_CONTENT;
            laborData.ASSIGNMENT_LOCATION = workOrderModel.ASSIGNMENT_LOCATION;
            laborData.ASSIGNMENT_MACHINE = workOrderModel.ASSIGNMENT_MACHINE;
            laborData.ASSIGNMENT_GROUP = workOrderModel.ASSIGNMENT_GROUP;
            laborData.START_DATE = workOrderModel.SHIFT_DATE;
            laborData.OPERATION_PEOPLES = workOrderModel.PEOPLES;
            laborData.SHIFT_MAN = workOrderModel.SHIFT_MAN;
            laborData.REMARK =
                string.IsNullOrEmpty(laborData.REMARK) ? workOrderModel.REMARK : laborData.REMARK;
        }

        /// <summary>
        /// Writes billingId into INV_UDF5 of every snapshot whose GUID is in the comma-separated
        /// list. An empty id or list, or no matching rows, returns without changes.
        /// </summary>
        public void UpdateInventoryHistoryInvoiceId(string billingId, string guids)
        {
            if (string.IsNullOrEmpty(billingId))
            {
                return;
            }

            if (string.IsNullOrEmpty(guids))
            {
                return;
            }

            string[] guidList = guids.Split(",");

            var inventoryHistorys = this._repo.GetByQuery<inventory_history>(p => guidList.Contains(p.GUID), true);

            if (inventoryHistorys == null || !inventoryHistorys.Any())
            {
                return;
            }

            foreach (var inventoryHistory in inventoryHistorys)
            {
                inventoryHistory.INV_UDF5 = billingId;

                this.AutoFillModelData(inventoryHistory);

                this._repo.Update(inventoryHistory);
            }

            // Commits directly on the unit of work, outside the ProhibitCommit pattern used by the
            // batch methods.
            this._unitofWork.Commit(true);
        }

        private void CheckContrainerStatus(shipping_container container)
        {
            // Reads STATUS.Value, so a container without a status throws before the Review
            // comparison.
            if (container.STATUS.Value != ShippingContainerStatus.Review)
            {
                throw new BusinessException(("容器" + container?.SHIPPING_CONTAINER_ID + "非复核状态,请检查!").R());
            }

        }

        public class EmptyLocGroup
        {
            public string ZoneName { get; set; }

            public int LocCount { get; set; }
        }

        /// <summary>
        /// 获取货品可上架储位
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        public List<SkuZoneAreaEmptyLocInfo> GetSkuZoneAreaEmptyLocInfo(string ownerId, List<string> skuIds)
        {
            // For each SKU, counts active locations with no positive-quantity inventory, first in
            // the SKU's own zone and then across every zone sharing an area with it. Owner and SKU
            // filters are applied only when given.
            var zoneIds = new List<string>();
            var result = new List<SkuZoneAreaEmptyLocInfo>();

            DefaultLambdaExpression<v_sku_list> devl = new DefaultLambdaExpression<v_sku_list>();
            if (!string.IsNullOrEmpty(ownerId))
            {
                devl.Append(nameof(v_sku_list.OWNER_ID), ownerId);
            }

            if (skuIds != null && skuIds.Any())
            {
                devl.Contains(nameof(v_sku_list.SKU_ID), skuIds);
            }

            var skuList = this._repo.GetQueryableByQuery(devl.GetExpression(), false)
                .Select(n => new v_sku_list() { OWNER_ID = n.OWNER_ID, SKU_ID = n.SKU_ID, SKU_NAME = n.SKU_NAME, ZONE_ID = n.ZONE_ID }).ToList();

            // SKUs without a zone add no zone id; they still get a result row, with an empty
            // AREA_ID.
            zoneIds = skuList.Where(n => !string.IsNullOrEmpty(n.ZONE_ID)).Select(p => p.ZONE_ID).Distinct().ToList();

            // Finds the areas the SKU zones belong to, then the query below widens to every zone
            // in those areas.
            var zoneAreaList = this._repo.GetQueryableByQuery<area_detail>(n => zoneIds.Contains(n.ZONE_ID), false)
                .Select(n => new area_detail() { ZONE_ID = n.ZONE_ID, AREA_ID = n.AREA_ID }).ToList();

            var areaIds = zoneAreaList.Where(p => !string.IsNullOrEmpty(p.AREA_ID)).Select(p => p.AREA_ID).Distinct().ToList();

            var areaList = this._repo.GetQueryableByQuery<area_detail>(n => areaIds.Contains(n.AREA_ID), false)
                .Select(n => new area_detail() { ZONE_ID = n.ZONE_ID, AREA_ID = n.AREA_ID }).ToList();

            var allZoneIds = areaList.Select(n => n.ZONE_ID).Distinct().ToArray();

            var locList = this._repo.GetQueryableByQuery<location>(n => allZoneIds.Contains(n.ZONE_ID) && "Y" == n.IS_ACTIVE, false)
                .Select(n => new location() { ZONE_ID = n.ZONE_ID, LOC = n.LOC }).ToList();

            var usedLocs = new List<string>();
            int batchSize = 500;
            // Location codes are split into batches of 500, and inventory is queried batch by
            // batch until BatchProcess reports IsProcessEnd.
            var batchProcess = new BatchProcess<string>(locList.Select(n => n.LOC).ToList(), batchSize);

            while (!batchProcess.IsProcessEnd)
            {
                usedLocs.AddRange(this._repo.GetQueryableByQuery<inv_sku_loc>(n => batchProcess.GetProcessData().Contains(n.LOC) && n.INV_QTY > 0, false)
                    .Select(n => n.LOC).Distinct().ToList());
            }

            // Example: zone Z1 in area A1 with Z2; Z1 has 10 active locations (3 occupied) and Z2
            // has 5 (1 occupied), so the zone count is 7 and the area count is 11.
            int allZoneEmptyLocNum = 0,
                allAreaEmptyLocNum = 0;
            foreach (var item in skuList)
            {
                // A zone count is reused from the first earlier result with the same zone, which
                // avoids recomputing it for SKUs sharing a zone.
                var tmpInfo = result.FirstOrDefault(n => n.ZONE_ID == item.ZONE_ID);
                if (tmpInfo != null)
                {
                    allZoneEmptyLocNum = tmpInfo.ZONE_ENPTY_LOC_COUNT;
                }
                else
                {
                    // Except removes occupied codes and also collapses duplicate location codes.
                    allZoneEmptyLocNum = locList.Where(n => n.ZONE_ID == item.ZONE_ID).Select(n => n.LOC).Except(usedLocs).Count();
                }

                var currentZoneAreaIds = zoneAreaList.Where(n => n.ZONE_ID == item.ZONE_ID).Select(n => n.AREA_ID).ToList();
                // An area count is reused from any earlier result whose comma-joined AREA_ID
                // equals these area ids joined the same way.
                var matchModel = result.FirstOrDefault(n => n.AREA_ID == string.Join<string>(',', currentZoneAreaIds));
                if (matchModel != null)
                {
                    allAreaEmptyLocNum = matchModel.AREA_ENPTY_LOC_COUNT;
                }
                else
                {
                    // Zones of every area containing the SKU's zone; their unoccupied active
                    // locations make up the area count.
                    var currentAreaZoneIds = areaList.Where(n => currentZoneAreaIds.Contains(n.AREA_ID)).Select(n => n.ZONE_ID).Distinct().ToList();
                    allAreaEmptyLocNum = locList.Where(n => currentAreaZoneIds.Contains(n.ZONE_ID)).Select(n => n.LOC).Except(usedLocs).Count();
                }

                result.Add(new SkuZoneAreaEmptyLocInfo()
                {
                    OWNER_ID = item.OWNER_ID,
                    SKU_ID = item.SKU_ID,
                    SKU_NAME = item.SKU_NAME,
                    ZONE_ID = item.ZONE_ID,
                    AREA_ID = string.Join<string>(',', currentZoneAreaIds),
                    ZONE_ENPTY_LOC_COUNT = allZoneEmptyLocNum,
                    AREA_ENPTY_LOC_COUNT = allAreaEmptyLocNum
                });
            }

            return result;
        }

        #region 立库联动库内移动

        /// <summary>
        /// Builds a device task whose module, task type and device task type are all "Udf", for the
        /// given device type.
        /// </summary>
        private DeviceTaskDTO BuildUdfTask(string deviceType)
        {
            return new DeviceTaskDTO()
            {
                MODULE = "Udf",
                TASK_TYPE = "Udf",
                DEVICE_TYPE = deviceType,
                DEVICE_TASK_TYPE = "Udf"
            };
        }

        /// <summary>
        /// Returns a single move line from loc to toLoc, with the LPN defaulting to an empty
        /// string.
        /// </summary>
        private List<DeviceTaskDetailDTO> BuildUdfTaskDetail(string loc, string toLoc, string lpn = "")
        {
            return new List<DeviceTaskDetailDTO>()
            {
                new DeviceTaskDetailDTO()
                {
                    LOC = loc,
                    LPN_ID = lpn,
                    TO_LOC = toLoc
                }
            };
        }
        /// <summary>
        /// Throws when any pick detail for the LPN is in status 10, 15, 20 or 160; ordering by
        /// creation date only picks which row is found first.
        /// </summary>
        private void CheckPickDetailStatus(string lpnId)
        {
            List<int> pstatus = new List<int>() {
                        10,
                        15,
                        20,
                        160
                    };
            var pickDetailBarcode = this._repo.GetByQuery<shipping_pick_detail>(p => pstatus.Contains(p.ORDER_STATUS_SC) && p.LPN_ID == lpnId, true)
                .OrderBy(s => s.CREATED_DATE).FirstOrDefault();
            if (pickDetailBarcode != null)
            {
                throw new BusinessException("存在未拣货的任务");
            }
        }
        #endregion

        #region 立库移动相关

        /// <summary>
        /// Returns false only when the current location is in a MiJi zone and the LPN's LPN_UDF5
        /// equals invCountPutdown; every other case returns true.
        /// </summary>
        private bool IsReturnOrignalLoc()
        {
            bool result = true;

            if (mivirioCommonProcess.IsMiJiZoneId(mivirioCommonProcess.Location?.ZONE_ID) &&
                    !string.IsNullOrEmpty(mivirioCommonProcess.LpnData.LPN_UDF5) &&
                    mivirioCommonProcess.LpnData.LPN_UDF5 == invCountPutdown)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Rejects a port location whose zone is neither a MiJi nor a DuiDuoJi zone;
        /// mivirioCommonProcess.Location must already be loaded.
        /// </summary>
        private void CheckPutdowPortLoc()
        {
            if (!mivirioCommonProcess.IsMiJiZoneId(mivirioCommonProcess.Location.ZONE_ID) && !mivirioCommonProcess.IsDuiDuoJiZoneId(mivirioCommonProcess.Location.ZONE_ID))
            {
                throw new BusinessException("出库口" + putdownPortLoc + "对应储区" + mivirioCommonProcess.Location.ZONE_ID + "非立库储区");
            }
        }

        /// <summary>
        /// Needs invCountProcess, invCountId and putdownPortLoc set first. It stores the port on
        /// the count header, flags the launched detail lines with IS_CREATE_DEVICE_TASK = "Y" and
        /// commits at once.
        /// </summary>
        private void BeforeInvCountDeviceTask()
        {
            invCountProcess.InvCount.INV_COUNT_UDF3 = putdownPortLoc;

            var lineIds = this.invCountProcess.LaunchInvCountDetail.Select(x => x.LINE_ID).ToList();
            // The detail lines are reloaded as tracked entities by the launched LINE_IDs so the
            // flag change is saved by the commit.
            this.currentLaunchDetail = this._repo.GetByQuery<inv_count_detail>(x => x.INVCOUNT_ID == invCountId && lineIds.Contains(x.LINE_ID), asNoTracking: false);
            this.currentLaunchDetail.ForEach(x =>
            {
                x.IS_CREATE_DEVICE_TASK = "Y";
            });
            this._unitofWork.Commit(true);
        }
        #endregion


        /// <summary>
        /// 清空托盘的LPN_UDF3
        /// </summary>
        /// <param name="picks"></param>
        public void SetlpnDataUdf(List<shipping_pick_detail> picks)
        {
            // Each LPN is handled once even if several picks share it; the method makes no Update
            // call or commit of its own.
            var lpnIds = picks.Select(x => x.LPN_ID).Distinct().ToList();
            var lpns = this._repo.GetByQuery<lpn>(s => lpnIds.Contains(s.LPN_ID), true);
            foreach (var item in lpns)
            {
                item.LPN_UDF3 = "";
            }
        }

        /// <summary>
        /// The order must exist and be part-picked, part-allocated or allocated; any other status
        /// throws.
        /// </summary>
        private void CheckShippingOrder(string shippingOrderId)
        {
            var soModel = this._repo.GetByID<shipping_order>(shippingOrderId);
            if (soModel == null)
            {
                throw new BusinessException("出库订单" + shippingOrderId + "为空");
            }
            List<int> statusList = new List<int>()
                { OrderStatus.PartPicked, OrderStatus.PartAllocated, OrderStatus.Allocated };
            if (!statusList.Contains(soModel.ORDER_STATUS_SC))
            {
                throw new BusinessException("出库订单" + shippingOrderId + "状态不允许拣货");
            }

        }
        /// <summary>
        /// Set by UpdateOrderExternalId just before the receipt and shipping-order update methods
        /// run, which take no parameters and read these fields.
        /// </summary>
        private string omsOrderId;
        private string udf1;
        /// <summary>
        /// Receipts are updated first, then shipping orders, with the same OMS order id and udf1
        /// value.
        /// </summary>
        public void UpdateOrderExternalId(string _omsOrderId, string _udf1)
        {
            this.omsOrderId = _omsOrderId;
            this.udf1 = _udf1;
            this.UpdateReceiptExternalId();
            this.UpdateShippingOrderExternalId();

        }

        /// <summary>
        /// 记录附加费用明细-计费
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="details"></param>
        public void SaveAdditionDetailsVasCharge(string orderId, List<CHARGE_DETAIL> details)
        {
            // Adds priced detail lines to an existing value-added charge under the lock
            // "BillingVasOrderCharge" for this order. The lock is disposed in the finally block
            // whether or not saving succeeds.
            var billingService = _unity.Resolve<BillingService>();
            var vasChargeService= _unity.Resolve<VasChargeService>();

            FunctionStatusProxyService.QuantumLockManagerProxy quantumlock = null;
            try
            {
                quantumlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("BillingVasOrderCharge", orderId);
                quantumlock.SetWhId(CommonMethod.GetWhGid(_unity));
                // The lock is scoped to the current warehouse id before it is taken.
                quantumlock.Lock();

                var model = _repo.GetByID<vas_charge>(orderId);

                CheckVasChargeExists(model);

                BillingChargeParameters queryParameter= new BillingChargeParameters();
                RateContractType rateContractType = new RateContractType();
                // Rates are looked up with the business type, charge object and contract type
                // stored on the existing charge, not on an owner passed in.
                rateContractType.BusinessType = model.BILLING_BUSINESS_TYPE_SC;
                rateContractType.ObjectId = model.CHARGE_OBJECT_ID;
                rateContractType.TypeSC = model.CONTRACT_TYPE_SC;

                _unitofWorkWrap.ProhibitCommit();

                var detailEditDtos = new List<VasChargeDetailEditDTO>();

                // The service is bound to the loaded charge with its own commit switched off, so
                // the detail save is committed by the Commit below.
                vasChargeService.Init(model);
                vasChargeService.SetIsCommit(false);
                foreach (var item in details)
                {
                    rateContractType.ChargeType = item.CHARGE_TYPE_SC;
                    rateContractType.PriceMethodId = item.PRICE_METHOD_ID;
                    var contractRateCharges = new List<v_contract_rate_charge>();
                    // Rates are queried with no order DTO, then narrowed by the item's charge
                    // items until exactly one remains.
                    contractRateCharges = billingService.GetRateByQueryString<VasChargeEditDTO>(_unity, rateContractType, null, false, queryParameter);
                    contractRateCharges =   FilterContractRateCharges(contractRateCharges, item.CHARGE_ITEMS);
                    CheckContractRateCharges(contractRateCharges, item.CHARGE_TYPE_SC);

                    var rateItem = contractRateCharges.First();
                    var ratePrices = _repo.GetByQuery<billing_rate_detail>(p => p.RATE_ID == rateItem.RATE_ID);
                    // The level is only checked for existence; the price itself comes from
                    // CalculationOfBillCharge below.
                    var levelItem = billingService.GetUsedRateLevel(ratePrices, item.CHARGE_QTY, rateItem.IS_CONTAIN_BREAK);
                    CheckRatePriceExists(levelItem, rateItem.RATE_ID, item.CHARGE_TYPE_SC);

                    PriceMethodPara priceMethodPara = new PriceMethodPara()
                    {
                        TypeSC = rateItem.CONTRACT_TYPE_SC,
                        ObjectId = rateItem.CHARGE_OBJECT_ID,
                        AmountQty = item.CHARGE_QTY
                    };
                    var billingCharge =  billingService.CalculationOfBillCharge(_unity, new List<string>(), new List<v_contract_rate_charge>() { rateItem }, new List<string>(), priceMethodPara, queryParameter, _whModel); 

                    var billingChargeLine = billingCharge.BillingChargeLines?.FirstOrDefault();
                    VasChargeDetailEditDTO detailEditDTO = new VasChargeDetailEditDTO()
                    {
                        CHARGE_TYPE_SC = item.CHARGE_TYPE_SC,
                        CHARGE_QTY = item.CHARGE_QTY,
                        UNIT_PRICE = billingChargeLine?.BILLING_PRICE,
                        TOTAL_AMOUNT = CommonMethod.GetDecMultiply(billingChargeLine?.BILLING_PRICE, item.CHARGE_QTY),
                        VAS_CHARGE_UDF11 = billingChargeLine?.BILLING_QTY.ToString(),
                        VAS_CHARGE_UDF12 = billingCharge.TOTAL_CHARGE.ToString(),
                        IS_BYRATE = "Y",
                        IS_TAX_INCLUDED = rateItem.IS_TAX_INCLUDED,
                        TAX_RATE = rateItem.TAX_RATE,
                        RATE_ID  = rateItem.RATE_ID,
                        RATE_NAME = rateItem.RATE_NAME
                    }; 
                    // Charge items go into the detail's numbered VAS_CHARGE_UDF fields, starting
                    // at 1.
                    RecordChargeItems(detailEditDTO, item.CHARGE_ITEMS, "VAS_CHARGE_UDF");
                    detailEditDtos.Add(detailEditDTO);
                }

                // All detail lines are saved in one call after every item is priced, so a failure
                // on any item saves none.
                vasChargeService.SaveVasChargeDetails(detailEditDtos);

                _unitofWorkWrap.ResetCommit();
                _unitofWorkWrap.Commit();
            }
            finally
            {
                quantumlock?.Dispose();
            }

        }

        /// <summary>
        /// 计费接口生成附加费用
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="ownerId">货主Id</param>
        /// <param name="orderId">订单Id</param>
        /// <param name="details">费用明细</param>
        /// <param name="billingBusinessTypeSc">计费业务类型</param>
        /// <param name="operation">计费点</param>
        /// <param name="TDto">业务主单信息</param>
        /// <param name="additionUpdate">附件修改－如修改入库单的标识字段等</param>
        public void SaveVasCharge<T>(string ownerId, string orderId, List<CHARGE_DETAIL> details, string billingBusinessTypeSc, string operation, T TDto, Action<string> additionUpdate)
        {
            // Creates one owner-contract charge per detail item, each holding a single detail
            // line. All are saved with commits held back, then additionUpdate runs and a single
            // Commit saves everything together.
            var billingService = _unity.Resolve<BillingService>();
            var vasChargeService= _unity.Resolve<VasChargeService>();

            FunctionStatusProxyService.QuantumLockManagerProxy quantumlock = null;
            try
            {
                // The lock name is the operation passed in, such as "BillingReceiptCharge",
                // combined with the order id.
                quantumlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(operation, orderId);
                quantumlock.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumlock.Lock();

                BillingChargeParameters queryParameter= new BillingChargeParameters();
                RateContractType rateContractType = new RateContractType();
                rateContractType.BusinessType = billingBusinessTypeSc;
                rateContractType.ObjectId = ownerId;
                // Rates are always looked up under the owner contract type, with the owner as
                // charge object.
                rateContractType.TypeSC = "Owner";

                _unitofWorkWrap.ProhibitCommit();

                foreach (var item in details)
                {
                    rateContractType.ChargeType = item.CHARGE_TYPE_SC;
                    rateContractType.PriceMethodId = item.PRICE_METHOD_ID;
                    var contractRateCharges = new List<v_contract_rate_charge>();
                    // The order DTO passed as TDto lets the rate query apply order-based
                    // conditions before the charge-item filter narrows the rates to one.
                    contractRateCharges = billingService.GetRateByQueryString<T>(_unity, rateContractType, TDto, false, queryParameter);
                    contractRateCharges =   FilterContractRateCharges(contractRateCharges, item.CHARGE_ITEMS);
                    CheckContractRateCharges(contractRateCharges, item.CHARGE_TYPE_SC);

                    var rateItem = contractRateCharges.First();
                    var ratePrices = _repo.GetByQuery<billing_rate_detail>(p => p.RATE_ID == rateItem.RATE_ID);
                    var levelItem = billingService.GetUsedRateLevel(ratePrices, item.CHARGE_QTY, rateItem.IS_CONTAIN_BREAK);
                    CheckRatePriceExists(levelItem, rateItem.RATE_ID, item.CHARGE_TYPE_SC);

                    PriceMethodPara priceMethodPara = new PriceMethodPara()
                    {
                        TypeSC = rateItem.CONTRACT_TYPE_SC,
                        ObjectId = rateItem.CHARGE_OBJECT_ID,
                        AmountQty = item.CHARGE_QTY
                    };
                    var billingCharge =  billingService.CalculationOfBillCharge(_unity, new List<string>(), new List<v_contract_rate_charge>() { rateItem }, new List<string>(), priceMethodPara, queryParameter, _whModel); 

                    var editDTO = new VasChargeEditDTO()
                    {
                        CONTRACT_TYPE_SC =  "Owner",
                        CHARGE_OBJECT_ID  = ownerId,
                        CHARGE_OBJECT_NAME = rateItem.CHARGE_OBJECT_NAME,
                        RECEIVABLE_TYPE_SC = rateItem.RECEIVABLE_TYPE_SC,
                        CURRENCY_SC = rateItem.CURRENCY_SC,
                        BILLING_BUSINESS_TYPE_SC = rateItem.BILLING_BUSINESS_TYPE_SC,
                        CHARGE_ORDER_ID = orderId,
                    }; 
                    // Here the charge items are written onto the charge header's VAS_CHARGE_UDF
                    // fields, not onto the detail line.
                    RecordChargeItems(editDTO, item.CHARGE_ITEMS, "VAS_CHARGE_UDF");

                    editDTO.DetailList = new List<VasChargeDetailEditDTO>();
                    var detailEditDTO = new VasChargeDetailEditDTO()
                    {
                        CHARGE_TYPE_SC = item.CHARGE_TYPE_SC,
                    };
                    var billingChargeLine = billingCharge.BillingChargeLines?.FirstOrDefault();
                    detailEditDTO.CHARGE_QTY = item.CHARGE_QTY;
                    detailEditDTO.UNIT_PRICE = billingChargeLine?.BILLING_PRICE;
                    // The amount uses the unit price from the first billing line times the
                    // requested qty; UDF11 and UDF12 keep the billed qty and the total charge from
                    // the calculation.
                    detailEditDTO.TOTAL_AMOUNT = CommonMethod.GetDecMultiply(detailEditDTO.UNIT_PRICE,
                        detailEditDTO.CHARGE_QTY);
                    detailEditDTO.VAS_CHARGE_UDF11 = billingChargeLine?.BILLING_QTY.ToString();
                    detailEditDTO.VAS_CHARGE_UDF12 = billingCharge.TOTAL_CHARGE.ToString();
                    detailEditDTO.IS_BYRATE = "Y";
                    detailEditDTO.IS_TAX_INCLUDED = rateItem.IS_TAX_INCLUDED;
                    detailEditDTO.TAX_RATE = rateItem.TAX_RATE;
                    detailEditDTO.RATE_ID = rateItem.RATE_ID;
                    detailEditDTO.RATE_NAME = rateItem.RATE_NAME;
                    editDTO.DetailList.Add(detailEditDTO);

                    vasChargeService.SetIsCommit(false);
                    // Each item is saved as its own charge with the service's commit off, so two
                    // items produce two charges that are all committed together or not at all.
                    vasChargeService.SaveVasCharge(new List<VasChargeEditDTO>() { editDTO }, false);
                }

                if (additionUpdate != null)
                {
                    // The order UDF update runs only after every item is saved, so the flag is set
                    // in the same commit as the charges.
                    additionUpdate.Invoke(orderId);
                }
                _unitofWorkWrap.ResetCommit();
                _unitofWorkWrap.Commit();
            }
            finally
            {
                quantumlock?.Dispose();
            }

        }
    }
}
