/*
 * Handles outbound pick rows (shipping_pick_detail): it searches them and their grouped SKU views,
 * confirms picks, ships and cancels them, and works out sowing splits. The constructor resolves
 * the unit of work, repository, OutboundInfoService and the pick and shipping processors from the
 * work context. It also hands both processors the same lazily resolved related-data object, and
 * SetRelatedData later replaces it in all three. Batch operations either call OutboundInfoService
 * with the work context or drive the processors per shipping order, in the order SetRelatedData,
 * SetProcessData, SetOptions, Exceute. Cancelling by pick id runs in a database transaction and,
 * once committed, refreshes the wave status on a background task.
 */
using SCM.RoleManage.DTO;
using MySqlConnector;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.SearchUI.Reference;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.TypeUit;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Model.WmsModels;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.QueryRel;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.MessageBoardService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingPickService : IShippingPickService, IHasRelatedData
                                                   , IHasOwnerData
    {
        /// <summary>
        /// Work context that every dependency is resolved from. It is also passed into each
        /// OutboundInfoService call.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Supplies the DbContext whose Database starts transactions; Commit(true) saves the
        /// tracked changes.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        private CrudRepositoryBase _repo;

        private OutboundInfoService _outboundService;
        /// <summary>
        /// Stays null until SetRelatedData or the RelatedData getter fills it, and it is shared
        /// with both processors.
        /// </summary>
        private ShippingOrderRelatedData _relatedData;
        private Common.Processor.OrderProcessor.PickProcessor _processor;
        private ShippingProcessor _shippingProcessor;
        /// <summary>
        /// Set by SetOwnerData and read only by ShippingAccordingWithOrder, which passes it on only
        /// when it is not null.
        /// </summary>
        private CacheOwnerInfo _ownerData;
        /// <summary>
        /// Set by SetOrderInvIds; like the owner data, it reaches the shipping processor only in
        /// ShippingAccordingWithOrder.
        /// </summary>
        private IProducerConsumerCollection<string> _orderInvIds;

        /// <summary>
        /// Warehouse settings: WH_GID becomes the inventory move's warehouse, and the whole object
        /// builds the child container for wave updates.
        /// </summary>
        private RoleManage.DTO.WHConfigQueryDTO _whModel;

        /// <summary>
        /// 构造函数
        /// </summary>
        public ShippingPickService(IWmsWorkContext unity)
        {
            _unity = unity;
            // InitUnity resolves everything through _unity, so the field has to be assigned before
            // this call.
            InitUnity();
        }

        public void SetRelatedData(ShippingOrderRelatedData relatedData)
        {
            _relatedData = relatedData;
            // This goes through the property, so passing null makes the getter resolve a fresh
            // instance, and the processors receive that instance.
            _processor.SetRelatedData(RelatedData);
            _shippingProcessor.SetRelatedData(RelatedData);
        }

        /// <summary>
        /// 搜索
        /// </summary>
        public List<v_shipping_pick_list> SearchVDetails(SearchParameters searchParameters)
        {
            var result = _repo.GetByPage<v_shipping_pick_list>(searchParameters, "", false).ToList();

            return result;
        }

        /// <summary>
        /// 搜索
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<v_shipping_pick_list_by_menu> SearchDetailLists(SearchParameters searchParameters)
        {
            var result = _repo.GetByPage<v_shipping_pick_list_by_menu>(searchParameters, "", false).ToList();

            return result;
        }

        public List<string> GetShippingPickOrderIds(SearchParameters search)
        {
            // Ids come back distinct and in ascending order, so each shipping order appears once
            // however many pick rows it has.
            return _repo.GetQueryableByQuery<shipping_pick_detail>().Where(search.QueryModel)
                .Select(n => n.SHIPPING_ORDER_ID).Distinct().OrderBy(n => n).ToList();
        }
        /// <summary>
        /// 根据维度SKU分组查询
        /// </summary>
        public List<v_shipping_pick_order> SearchGroupSku(SearchParameters searchParameters, Expression<Func<v_shipping_pick_order, bool>> filter = null)
        {
            var data = _repo.GetQueryableByQuery<v_shipping_pick_order>().Where(searchParameters.QueryModel);
            // The optional filter acts on single view rows before grouping, not on the summed
            // group totals.
            if (filter != null)
            {
                data = data.Where(filter);
            }
            // Rows of the same order, owner and SKU collapse into one row. For example, two rows
            // of one SKU with PICKED_QTY 3 and 2 become one row with 5. Name columns are not in
            // the key, so Min picks one value per group.
            data = data.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.OWNER_ID, n.SKU_ID })
                        .Select(n => new v_shipping_pick_order
                        {
                            SHIPPING_ORDER_ID = n.Key.SHIPPING_ORDER_ID,
                            OWNER_ID = n.Key.OWNER_ID,
                            SKU_ID = n.Key.SKU_ID,
                            SKU_NAME = n.Min(n => n.SKU_NAME),
                            SKU_OWNER_ID = n.Min(n => n.SKU_OWNER_ID),
                            ALLOCATED_QTY = n.Sum(n => n.ALLOCATED_QTY),
                            PICKED_QTY = n.Sum(n => n.PICKED_QTY),
                            SHIPPED_QTY = n.Sum(n => n.SHIPPED_QTY),
                            SOWING_QTY = n.Sum(n => n.SOWING_QTY)
                        });
            // With PageInfo null every group is returned unsorted; GetGroupSku relies on this.
            if (searchParameters.PageInfo != null)
            {
                if (!string.IsNullOrEmpty(searchParameters.PageInfo.SortField))
                {
                    // SortField is a System.Linq.Dynamic.Core ordering string, such as
                    // "SHIPPING_ORDER_ID,SKU_ID".
                    data = data.OrderBy(searchParameters.PageInfo.SortField);
                }
                if (searchParameters.PageInfo.IsPaging)
                {
                    // Pages are 1-based: page 3 with size 20 skips 40 rows and takes the next 20.
                    data = data.Skip((searchParameters.PageInfo.CurrentPage - 1) * searchParameters.PageInfo.PageSize)
                               .Take(searchParameters.PageInfo.PageSize);
                }
            }
            return data.ToList();
        }
        /// <summary>
        /// 耗材容器扫描车
        /// 分拣装箱获取分拣明细
        /// </summary>
        public ShippingPickSowOrderInfo GetOrderSowInfoByToLpn(List<string> toLpnIds, string skuId)
        {
            // Only orders in these picked, reviewed or part-shipped states count toward the sowing
            // totals.
            var status = new int[]
            {
                OrderStatus.PartPicked,
                OrderStatus.Picked,
                OrderStatus.PartReviewed,
                OrderStatus.Reviewed,
                OrderStatus.PartShipped
            };
            var skuWhere = string.Empty;
            if (!string.IsNullOrEmpty(skuId))
            {
                // Backslashes and single quotes in the SKU are doubled so that the value stays
                // inside the quoted SQL literal.
                skuWhere = $" AND SKU_ID = '{skuId.Replace("\\", "\\\\").Replace("'", "''")}' ";
            }

            // One aggregate row over the given target LPNs: total picked, total sown, number of
            // distinct orders, and number of orders with any sown quantity. Cancelled rows and
            // rows with nothing picked are left out.
            var sql = $@"SELECT SUM(PICKED_QTY) AS PickedQty,SUM(SOWING_QTY) AS SowingQty,COUNT(DISTINCT SHIPPING_ORDER_ID) AS OrderCount,COUNT(DISTINCT CASE WHEN SOWING_QTY > 0 THEN SHIPPING_ORDER_ID END) AS SowOrderCount " +
            $@"FROM V_SHIPPING_PICK_ORDER " +
            $@"WHERE TO_LPN_ID IN ('{CommonMethod.GetSqlIn(toLpnIds)}') " +
             $@" #SKUWHERE#" +
            $@" AND IS_CANCEL != 'Y' AND PICKED_QTY > 0 AND ORDER_STATUS_SC IN ({CommonMethod.GetSqlIn(status)})";
            // With no SKU the placeholder becomes empty, so every SKU on those LPNs is counted.
            sql = sql.Replace("#SKUWHERE#", skuWhere);
            // The aggregate query yields a single row, which FirstOrDefault takes.
            return _repo.SqlQuery<ShippingPickSowOrderInfo>(sql).FirstOrDefault();
        }

        /// <summary>
        /// 获取
        /// </summary>
        public List<shipping_pick_detail> Get(List<string> pickIds)
        {
            // Ids with no matching row are simply absent from the result, with no error.
            return _repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID));
        }

        /// <summary>
        /// 获取
        /// </summary>
        public shipping_pick_detail Get(string pickId)
        {
            return _repo.GetByID<shipping_pick_detail>(pickId);
        }

        /// <summary>
        /// 分拣确认
        /// </summary>
        public List<SyncResult> ConfirmPick(List<string> pickIds)
        {
            // The whole batch is handed to OutboundInfoService, which returns one result list for
            // the given ids.
            return _outboundService.DetailAutoPick(pickIds, _unity);
        }

        /// <summary>
        /// 报案确认
        /// </summary>
        /// <param name="picks"></param>
        /// <returns></returns>
        public List<SyncResult> ConfirmADPick(List<string> picks)
        {
            var result = new List<SyncResult>();
            // An empty list is rejected before any row is read.
            if (picks.Count() == 0)
            {
                throw new BusinessException(C.R("请求参数缺失"));
            }
            List<string> pickIds = new List<string>();
            foreach (var pickkey in picks)
            {
                // Each entry has the form "pickId-qty", for example "P100-6". The split is on
                // every hyphen, so the id part must contain none, and an entry without a quantity
                // fails at regs[1].
                var regs = pickkey.Split('-', StringSplitOptions.RemoveEmptyEntries);
                var pickId = regs[0];
                var pickqty = Convert.ToDecimal(regs[1]);
                var pick = _repo.GetByQuery<shipping_pick_detail>(n => n.PICK_ID == pickId)
                                    .FirstOrDefault();
                if (pick == null)
                {
                    throw new BusinessException(C.R("Outbound_001102"));
                }
                else if (((pick.ALLOCATED_QTY - pickqty) ?? 0) > 0)
                {
                    SaveSplitShippingPickDetail(_unity, pick.PICK_ID, pick.ALLOCATED_QTY - pickqty);
                }
                pickIds.Add(pickId);
            }
            // All ids, split or not, are confirmed together only after every entry has been
            // checked and split.
            result = _outboundService.DetailAutoPick(pickIds, _unity);
            return result;
        }

        /// <summary>
        /// Spreads sowingQty over the order's picks of the SKU on the given target LPNs, each taking at most its unsown picked quantity (PICKED_QTY - SOWING_QTY).
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> CalcSowingQty(string shippingOrderId, string skuId, List<string> toLpnIds, decimal sowingQty)
        {
            var result = new Dictionary<shipping_pick_detail, decimal>();
            // Only picks with unsown stock are candidates, that is PICKED_QTY greater than
            // SOWING_QTY.
            var picks = _repo.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.SKU_ID == skuId && toLpnIds.Contains(n.TO_LPN_ID) && n.PICKED_QTY > n.SOWING_QTY);
            // Ordering by PICK_ID makes the fill order repeatable from call to call.
            foreach (var pick in picks.OrderBy(n => n.PICK_ID))
            {
                if (sowingQty <= 0)
                    break;
                // For example, sowingQty 5 over picks with 3 and 4 unsown gives 3 and then 2. Any
                // quantity beyond the total capacity is just not assigned.
                var qty = Math.Min(sowingQty, pick.PICKED_QTY.GetValueOrDefault() - pick.SOWING_QTY);
                result.Add(pick, qty);
                sowingQty -= qty;
            }
            return result;
        }

        /// <summary>
        /// Splits splitQty units off the pick through OutboundInfoService.SaveSplitPickDetail, which takes packs when the pick has a PACK_QTY.
        /// </summary>
        private shipping_pick_detail SaveSplitShippingPickDetail(IWmsWorkContext unity, string pickId, decimal? splitQty)
        {
            var packQty = _repo.GetByID<shipping_pick_detail>(pickId)?.PACK_QTY;
            // A null or zero PACK_QTY divides by 1. For example, splitQty 12 with PACK_QTY 6
            // passes 2, and a null splitQty passes 0.
            return _outboundService.SaveSplitPickDetail(unity, pickId, splitQty.GetValueOrDefault() / (packQty > 0 ? packQty.Value : 1));
        }


        /// <summary>
        /// 与订单一起分拣
        /// </summary>
        public void ConfirmAccordingWithOrder(List<string> pickIds)
        {
            // The checks run in this order: the list is not empty, every id exists, and all rows
            // belong to one order. Duplicate ids make the counts differ, so they fail CheckPicks.
            CheckPickIds(pickIds);
            var picks = _repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID));
            CheckPicks(pickIds, picks);
            CheckAccordingWithOrder(picks);
            // 分拣确认
            _processor.SetRelatedData(RelatedData);
            _processor.SetProcessData(picks);
            // The options are set after the process data and before Exceute, following the
            // processor call order used throughout this class.
            _processor.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true });
            // First() cannot fail here, because the checks above guarantee at least one row, all
            // from the same order.
            _processor.Exceute(picks.First().SHIPPING_ORDER_ID);
        }

        /// <summary>
        /// 拣货并发运: per order, the given pick rows are picked (PickProcessor, as ConfirmAccordingWithOrder does) and then
        /// shipped (ShippingProcessor with the same rows), under the related data set with SetRelatedData.
        /// </summary>
        public void PickAndShippingByPickIds(List<string> pickIds)
        {
            CheckPickIds(pickIds);
            var picks = _repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID));
            CheckPicks(pickIds, picks);
            // Rows are grouped per shipping order. Each order is picked in full and then shipped
            // before the next group starts.
            foreach (var order in picks.GroupBy(n => n.SHIPPING_ORDER_ID))
            {
                _processor.SetRelatedData(RelatedData);
                _processor.SetProcessData(order.ToList());
                _processor.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true });
                _processor.Exceute(order.Key);
                _shippingProcessor.SetRelatedData(RelatedData);
                // The shipping processor gets the same rows that were just picked, as a new list
                // built from the group.
                _shippingProcessor.SetProcessData(order.ToList());
                _shippingProcessor.Exceute(order.Key);
            }
        }

        /// <summary>
        /// 按订单分拣出库
        /// </summary>
        public void ShippingAccordingWithOrder(string orderId)
        {
            // Owner data and order inventory ids are passed on only if they were set earlier on
            // this service.
            if (_ownerData != null)
            {
                _shippingProcessor.SetOwnerData(_ownerData);
            }
            if (_orderInvIds != null)
            {
                _shippingProcessor.SetOrderInvIds(_orderInvIds);
            }
            _shippingProcessor.SetRelatedData(RelatedData);
            _shippingProcessor.Exceute(orderId);
        }

        /// <summary>
        /// 设置订单库存ids
        /// </summary>
        public void SetOrderInvIds(IProducerConsumerCollection<string> orderInvIds)
        {
            _orderInvIds = orderInvIds;
        }

        #region Private
        private void CheckAccordingWithOrder(List<shipping_pick_detail> picks)
        {
            var shippingOrderIds = picks.Select(n => n.SHIPPING_ORDER_ID).Distinct();
            // Rows from more than one shipping order are rejected, and the distinct order ids are
            // listed in the message.
            if (shippingOrderIds.Count() > 1)
            {

                throw new BusinessException($"{C.R("PICK_ID")}{C.R("Outbound_000392")}:{string.Join(",", shippingOrderIds)}");
            }
        }

        private void CheckPicks(List<string> pickIds, List<shipping_pick_detail> picks)
        {
            // A count mismatch means some ids were not found; Except lists the ids that have no
            // row.
            if (picks.Count != pickIds.Count)
            {
                var diff = pickIds.Except(picks.Select(n => n.PICK_ID));
                throw new BusinessException($"{C.R("PICK_ID")}{C.R("Outbound_000393")}:{string.Join(",", diff)}");
            }
        }

        private void CheckPickIds(List<string> pickIds)
        {
            // A null or empty list fails here before any query runs.
            if (pickIds == null || pickIds.Count == 0)
            {
                throw new BusinessException($"{C.R("PICK_ID")}{C.R("Outbound_000394")}");
            }
        }

        #endregion Private

        /// <summary>
        /// 发运
        /// </summary>
        public List<SyncResult> Shipping(List<string> pickIds)
        {
            return _outboundService.DetailShipping(pickIds, _unity);
        }

        /// <summary>
        /// 取消分拣
        /// </summary>
        public List<SyncResult> CancelAllocate(List<string> pickIds)
        {
            return _outboundService.DetailCancelAllocate(pickIds, _unity);
        }

        /// <summary>
        /// 取消拣货
        /// </summary>
        public List<SyncResult> CancelPick(List<string> pickIds)
        {
            return _outboundService.DetailCancelPick(pickIds, _unity);
        }

        /// <summary>
        /// 取消拣货
        /// </summary>
        public List<SyncResult> CancelPick(List<shipping_pick_detail> PickDetailList)
        {
            return _outboundService.DetailCancelPick(PickDetailList, _unity);
        }

        /// <summary>
        /// 取消出库
        /// </summary>
        public List<SyncResult> CancelShipping(List<string> pickIds)
        {
            return _outboundService.DetailCancelShipping(pickIds, _unity);
        }

        /// <summary>
        /// 取消出库
        /// </summary>
        public List<SyncResult> CancelShipping(List<shipping_detail_history> pickDetailList)
        {
            return _outboundService.DetailCancelShipping(pickDetailList, _unity);
        }

        /// <summary>
        /// 设置货主信息
        /// </summary>
        public void SetOwnerData(CacheOwnerInfo ownerData)
        {
            _ownerData = ownerData;
        }

        /// <summary>
        /// 验证并返回存储
        /// </summary>
        /// <param name="datas"></param>
        private void CheckAndSetLoc(List<CancelPickDetailsDTO> datas)
        {
            // Only rows that name a target location are checked; rows without one pass through
            // unchanged.
            if (datas.Any(a => !string.IsNullOrEmpty(a.TO_LOC)))
            {
                var locIds = datas.Where(w => !string.IsNullOrEmpty(w.TO_LOC))
                                 .Select(s => s.TO_LOC).Distinct().ToList();
                var locs = _repo.GetByQuery<location>(l => locIds.Contains(l.LOC));
                foreach (var item in datas.Where(w => !string.IsNullOrEmpty(w.TO_LOC)))
                {
                    var toloc = locs.FirstOrDefault(f => f.LOC.ToUpper() == item.TO_LOC.ToUpper());
                    if (toloc == null)
                    {
                        // An unknown location stops the whole request, before any cancel work
                        // begins.
                        throw new BusinessException(string.Format(C.R("Outbound_001104"), item.TO_LOC));
                    }
                    item.TO_LOC = toloc.LOC;
                }
            }
        }

        /// <summary>
        /// 取消拣货通过PICKID
        /// </summary>
        public void CancelPickByIds(string orderid, List<CancelPickDetailsDTO> datas)
        {
            // An order id is required, because lines, the order and the wave are all looked up
            // through it.
            if (string.IsNullOrEmpty(orderid))
            {
                throw new BusinessException(C.R("Outbound_000395"));
            }
            // Every row needs a pick id and a positive quantity to cancel; a null list is rejected
            // too.
            if (datas == null || datas.Any(a => string.IsNullOrEmpty(a.PICK_ID)) || datas.Any(a => a.PICKED_QTY <= 0))
            {
                throw new BusinessException(C.R("Outbound_000396"));
            }
            // Locations are checked and normalised before the transaction starts, so a bad
            // location changes nothing.
            CheckAndSetLoc(datas);
            // These processors and services are resolved fresh for each call, not taken from the
            // fields.
            var allocationCancel = _unity.Resolve<Common.Processor.AllocationProcessor>();
            var pick = _unity.Resolve<Common.Processor.PickProcessor>();
            var invmove = _unity.Resolve<InvMoveService>();
            var owenrCache = _unity.Resolve<CacheOwnerInfo>();
            var pickIds = datas.Select(s => s.PICK_ID).ToList();
            var pickDetails = _repo.GetByQuery<shipping_pick_detail>(q => pickIds.Contains(q.PICK_ID));
            // Every requested pick must exist exactly once. Missing or repeated ids both make the
            // counts differ.
            if (pickDetails.Count != datas.Count)
            {
                throw new BusinessException(C.R("Outbound_000397"));
            }
            // Everything from the line cancels to the inventory move shares this transaction, and
            // any exception rolls it back.
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var order = _repo.GetByID<shipping_order>(orderid);
                    // 对应OrderLineId取消
                    var lienids = pickDetails.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                    // Only the order lines that these picks belong to are processed.
                    var detais = _repo.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == orderid && lienids.Contains(q.LINE_ID));
                    foreach (var d in detais)
                    {
                        var removePick = pickDetails.Where(w => w.ORDER_LINE_ID == d.LINE_ID).ToList();
                        // The pick cancel for a line runs before its allocation cancel. Both use
                        // the requested quantity per pick, taken from datas.
                        pick.SetProcessData(d, true, true, order, true);
                        pick.SetPickDetails(removePick.ToDictionary(k => k, v => datas.First(f => f.PICK_ID == v.PICK_ID).PICKED_QTY));
                        pick.Cancel(removePick);
                        allocationCancel.SetProcessData(d, true, false, order, true);
                        allocationCancel.SetPickDetailDic(removePick.ToDictionary(k => k, v => datas.First(f => f.PICK_ID == v.PICK_ID).PICKED_QTY));
                        allocationCancel.Cancel(removePick);
                        // The order after the line is saved (Cancel commits it), as the pick cancel does: its status step reloads the lines.
                        allocationCancel.UpdateOrder(true);
                    }

                    // TO_CASE_ID TO_LPN_ID TO_LOC 同时Storageless
                    datas = datas.Where(w => !string.IsNullOrEmpty(w.TO_LOC) ||
                                                !string.IsNullOrEmpty(w.TO_LPN_ID) ||
                                                !string.IsNullOrEmpty(w.TO_CASE_ID)).ToList();
                    // After this filter only rows that name a new case, LPN or location remain.
                    // Only those produce an inventory move.
                    if (datas.Any())
                    {
                        var removePickDetails = new List<shipping_pick_detail>();
                        var haspicks = GenAction.CopyRun(() => pickDetails);
                        foreach (var item in datas)
                        {
                            var pd = haspicks.FirstOrDefault(f => f.PICK_ID == item.PICK_ID);
                            // ALLOCATED_QTY is overwritten with the cancelled quantity because
                            // BuildInvMoveDetailInfo uses it as MOVE_QTY. Targets that are left
                            // empty keep the pick's current values.
                            pd.ALLOCATED_QTY = item.PICKED_QTY;
                            if (!string.IsNullOrEmpty(item.TO_CASE_ID))
                            {
                                pd.TO_CASE_ID = item.TO_CASE_ID;
                            }
                            if (!string.IsNullOrEmpty(item.TO_LPN_ID))
                            {
                                pd.TO_LPN_ID = item.TO_LPN_ID;
                            }
                            if (!string.IsNullOrEmpty(item.TO_LOC))
                            {
                                pd.TO_LOC = item.TO_LOC;
                            }
                            removePickDetails.Add(pd);
                        }
                        // The move header comes from the order and its owner, and the details are
                        // then added against invmove.Order.
                        invmove.SetData(BuildInvMoveInfo(order, owenrCache.GetOwner(order.OWNER_ID)));
                        var insertResult = invmove.AddDetails(BuildInvMoveDetailInfo(invmove.Order, removePickDetails));
                        // If any detail line fails, its error message is thrown, which rolls back
                        // the line cancels as well.
                        if (insertResult.Any(a => a.IS_OK == "N"))
                        {
                            throw new BusinessException(insertResult.First(f => f.IS_OK == "N").ERROR_MSG);
                        }
                        invmove.AddComplatedDetails(false);
                    }
                    // The unit of work saves first, then the database transaction commits.
                    _unitofWork.Commit(true);
                    tran.Commit();
                    // The wave status is refreshed only after the commit, in a background child
                    // container. Its errors are only logged and do not undo the cancel.
                    if (!string.IsNullOrEmpty(order.WAVE_ID))
                    {
                        var task = new TaskContext();
                        ScopedTask.Run(taskUnity =>
                        {
                            task.SetTaskContext();
                            using (var childContainer = UnityTool.GetCreateChildContainer(_whModel))
                            {
                                try
                                {
                                    var childContainerUnity = childContainer.WorkContext as IWmsWorkContext;
                                    childContainerUnity.Resolve<OutboundCommonMethod>().UpdateWaveStatus(null, order.WAVE_ID, null, childContainerUnity, true);
                                }
                                catch (Exception ex)
                                {
                                    LogEx.LogDebug(ex.Message);
                                }
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a failed move detail, rolls back every change made in
                    // this transaction before the exception goes on to the caller.
                    tran.Rollback();
                    throw ex;
                }
            }
        }
        /// <summary>
        /// 生成库存移动
        /// </summary>
        private InvMoveEditDTO BuildInvMoveInfo(shipping_order order, owner owner)
        {
            // A move that is already confirmed, of type CancelPicked, carrying the order's
            // external id. The owner must be non-null because SERIAL_CONTROL is read from it.
            return new InvMoveEditDTO
            {
                WH_ID = _whModel.WH_GID,
                OWNER_ID = order.OWNER_ID,
                MOVE_STATUS_SC = InvMoveStatus.Confirmed,
                MOVE_MODE_SC = "",
                MOVE_TYPE_SC = InvMoveType.CancelPicked,
                MOVE_REASON_SC = "",
                SERVICE_TYPE = "",
                MOVE_DATE = DateTime.Now,
                SERIAL_CONTROL = owner.SERIAL_CONTROL,
                SKU_OWNER_ID = order.SKU_OWNER_ID,
                EXTERNAL_MOVE_ID = order.EXTERNAL_ORDER_ID
            };
        }
        /// <summary>
        /// 生成库存移动详细信息
        /// </summary>
        /// <param name="invMove"></param>
        /// <param name="pickDetails"></param>
        /// <returns></returns>
        private List<InvMoveDetailEditDTO> BuildInvMoveDetailInfo(inv_move invMove, List<shipping_pick_detail> pickDetails)
        {
            var result = new List<InvMoveDetailEditDTO>();
            var index = 1;
            // Lot attributes for all lots are fetched in one query and then matched per row.
            var lots = pickDetails.Select(s => s.LOT).Distinct().ToList();
            var lotAtts = _repo.GetByQuery<lot_attribute>(q => lots.Contains(q.LOT));
            foreach (var item in pickDetails)
            {
                var add = new InvMoveDetailEditDTO();
                // Fields assigned after Extend(item) override what it set, and the lot attributes
                // are applied last.
                add.Extend(item);
                add.MOVE_ID = invMove.MOVE_ID;
                add.MOVE_STATUS_SC = InvMoveStatus.Confirmed;
                add.MOVE_QTY = item.ALLOCATED_QTY;
                add.MOVE_CONFIRM_QTY = 0;
                add.LOC = item.LOC;
                add.CASE_ID = item.CASE_ID;
                add.LPN_ID = item.LPN_ID;
                add.TO_LOC = item.TO_LOC;
                var attribute = lotAtts.FirstOrDefault(f => f.LOT == item.LOT);
                if (attribute != null)
                {
                    add.Extend(attribute);
                }
                result.Add(add);
                // Line numbers run 1, 2, 3 in list order. They are set after Add, but it is the
                // same object, so the listed item gets the number.
                add.LINE_ID = index++;
            }
            return result;
        }

        /// <summary>
        /// 取消拣货通过PICKID
        /// </summary>
        public void ShippOrderCancelPickByIds(shipping_order_detail shippingOrderDetail, bool cancelPick, bool cancelAllocation, decimal number)
        {
            var allocationCancel = _unity.Resolve<Common.Processor.AllocationProcessor>();
            var pick = _unity.Resolve<Common.Processor.PickProcessor>();

            // This is a query, not a list, so each enumeration below reads the database again.
            var query = _repo.GetQueryableByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == shippingOrderDetail.SHIPPING_ORDER_ID
                                  && q.ORDER_LINE_ID == shippingOrderDetail.LINE_ID);
            var order = _repo.GetByID<shipping_order>(shippingOrderDetail.SHIPPING_ORDER_ID);

            // 对应OrderLineId取消
            var lienids = query.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
            var detais = _repo.GetByQuery<shipping_order_detail>(
                q => q.SHIPPING_ORDER_ID == shippingOrderDetail.SHIPPING_ORDER_ID
                && lienids.Contains(q.LINE_ID));
            foreach (var d in detais)
            {
                // When cancelling picks only rows with picked stock count; otherwise only rows
                // with allocated stock count.
                var removePick = query.Where(w => w.ORDER_LINE_ID == d.LINE_ID && (cancelPick ? w.PICKED_QTY > 0 : w.ALLOCATED_QTY > 0)).ToList();
                pick.SetProcessData(d, true, true, order, true);
                if (cancelPick)
                {
                    // A single pick whose picked quantity equals number exactly is preferred.
                    var data = removePick.FirstOrDefault(c => c.PICKED_QTY == number);
                    if (data != null)
                    {
                        removePick = new List<shipping_pick_detail>() { data };
                    }
                    else
                    {
                        var dataList = new List<shipping_pick_detail>();
                        // Otherwise whole picks are taken until their sum reaches number. For
                        // example, number 5 over picks of 3, 3 and 3 takes two picks, 6 in total.
                        foreach (var item in removePick)
                        {
                            if (dataList.Sum(c => c.PICKED_QTY) < number)
                            {
                                dataList.Add(item);
                            }
                            else
                            {
                                break;
                            }
                        }
                        removePick = dataList;
                    }

                    pick.SetProcessData(d, true, true, order, true);
                    // Each chosen pick is cancelled for its full picked quantity.
                    pick.SetPickDetails(removePick.ToDictionary(n => n, n => n.PICKED_QTY ?? 0));
                    pick.Cancel(removePick);
                }
                if (cancelAllocation)
                {
                    if (cancelPick)
                    {
                        // After a pick cancel the rows are read again, without the quantity
                        // filter, so the allocation step sees them as they are now.
                        query = _repo.GetQueryableByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == shippingOrderDetail.SHIPPING_ORDER_ID
                           && q.ORDER_LINE_ID == shippingOrderDetail.LINE_ID);
                        removePick = query.Where(w => w.ORDER_LINE_ID == d.LINE_ID).ToList();
                    }
                    // The allocation picks are chosen the same way: an exact ALLOCATED_QTY match
                    // first, otherwise whole picks until the sum reaches number.
                    var removePickInfo = removePick.FirstOrDefault(c => c.ALLOCATED_QTY == number);
                    if (removePickInfo != null)
                    {
                        removePick = new List<shipping_pick_detail>() { removePickInfo };
                    }
                    else
                    {
                        var dataList = new List<shipping_pick_detail>();
                        foreach (var item in removePick)
                        {
                            if (dataList.Sum(c => c.ALLOCATED_QTY) < number)
                            {
                                dataList.Add(item);
                            }
                            else
                            {
                                break;
                            }
                        }
                        removePick = dataList;
                    }
                    var listRecord = removePick.ToDictionary(n => n, n => n.ALLOCATED_QTY ?? 0);
                    allocationCancel.SetProcessData(d, true, false, order, true);
                    allocationCancel.SetPickDetailDic(listRecord);
                    allocationCancel.Cancel(removePick);
                    allocationCancel.UpdateOrder(true);
                }
            }
            // Unlike CancelPickByIds, this method opens no transaction of its own; it saves
            // through the unit of work only.
            _unitofWork.Commit(true);
            // As in CancelPickByIds, the wave is refreshed in the background, and errors there are
            // only logged.
            if (!string.IsNullOrEmpty(order.WAVE_ID))
            {
                var task = new TaskContext();
                ScopedTask.Run(taskUnity =>
                {
                    task.SetTaskContext();
                    using (var childContainer = UnityTool.GetCreateChildContainer(_whModel))
                    {
                        try
                        {
                            var childContainerUnity = childContainer.WorkContext as IWmsWorkContext;
                            childContainerUnity.Resolve<OutboundCommonMethod>().UpdateWaveStatus(null, order.WAVE_ID, null, childContainerUnity, true);
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogDebug(ex.Message);
                        }
                    }
                });
            }
        }

        public List<string> GetShippingOrderIds(QueryModel search, string where)
        {
            // The raw condition passes through ReplaceSQLInject and is joined with AND to the SQL
            // built from the query model.
            if (!string.IsNullOrEmpty(where))
            {
                where = Quantum.FrameWorkCore.Utility.StringUtil.ReplaceSQLInject(where);
                var searchParameters = new SearchParameters() { QueryModel = search };
                var sqlWhere = searchParameters.GetSqlWhere();
                return _repo.SqlQuery("SELECT DISTINCT SHIPPING_ORDER_ID FROM shipping_pick_detail WHERE " + sqlWhere + " AND " + where);
            }
            else
            {
                // Without a raw condition the ids come from LINQ. They are distinct but, unlike
                // GetShippingPickOrderIds, not sorted.
                return _repo.GetQueryableByQuery<shipping_pick_detail>().Where(search)
                            .Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            }
        }


        #region 事务处理
        /// <summary>
        /// Runs the action inside one transaction at the given isolation level, ReadCommitted by
        /// default.
        /// </summary>
        private void TranCommit(Action action, IsolationLevel isolationLevel = IsolationLevel.ReadCommitted)
        {
            using var dbTransaction = _unitofWork.DataContext.Database.BeginTransaction(isolationLevel);
            try
            {
                action();
                dbTransaction.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    // The unit of work is reset before the rollback. A failure while rolling back
                    // is only logged, so the original exception is still the one thrown.
                    _unitofWork.Reset();
                    dbTransaction.Rollback();
                }
                catch (Exception rex)
                {
                    LogEx.LogDebug(rex.Message);
                }
                throw ex;
            }
        }
        #endregion

       /// <summary>
       /// 查询
       /// </summary>
       /// <returns></returns>
       public List<ShippingPickDetailQueryDTO> SearchDetails(SearchParameters searchParameters)
       {
          // The owner conditions the user is allowed to see are appended to the caller's query
          // model, so the caller's object is changed too.
          searchParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(_unity, "OWNER"));
          ///权限过滤
          return _unity.Resolve<BaseDataServiceEx>().GetQueryModeList<shipping_pick_detail, ShippingPickDetailQueryDTO>(searchParameters, EquipmentType: "PC");
       }

       /// <summary>
       /// 关联数据
       /// </summary>
       private ShippingOrderRelatedData RelatedData
       {
          get
          {
             // The first read resolves the instance, and later reads return that same object until
             // SetRelatedData replaces it.
             if (_relatedData == null) {
                _relatedData = _unity.Resolve<ShippingOrderRelatedData>();
             }
             return _relatedData;
          }
       }

       /// <summary>
       /// 初始化需要Unity管理的服务
       /// </summary>
       private void InitUnity()
       {
          // The order matters: the processors are resolved before RelatedData is handed to them.
          _unitofWork = _unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext>>();
          _repo = _unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
          _outboundService = _unity.Resolve<OutboundInfoService>();
          _processor = _unity.Resolve<Common.Processor.OrderProcessor.PickProcessor>();
          _shippingProcessor = _unity.Resolve<ShippingProcessor>();

          // Reading RelatedData here resolves it lazily, so both processors get the same instance
          // as this service.
          _processor.SetRelatedData(RelatedData);
          _shippingProcessor.SetRelatedData(RelatedData);

          // The warehouse settings are resolved last.
          _whModel = _unity.Resolve<WHConfigQueryDTO>();
       }

       public VShippingPickOrderWithSkipDTO GetGroupSku(SearchParameters searchParameters,GoSkipSetting skipSetting)
       {
          // The paging info is detached so the group search returns every matching row and not one
          // page. From here on it only supplies the sort field.
          var pageInfo = searchParameters.PageInfo;
          // pageInfo must not be null, because its SortField is read and may be set below.
          searchParameters.PageInfo = null;
          List<VShippingPickOrderWithSkipDTO> lst;
          // With a skip field set, the order-id condition is dropped so that navigation can move
          // across all shipping orders.
          if(skipSetting !=null && !string.IsNullOrEmpty(skipSetting.Field )) {
             //位置锁定的关联查询
             var currentLocationLockSearch = searchParameters.QueryModel.Items.FirstOrDefault(n => n.Field == nameof(DTO.UnitMapping.VShippingPickOrder.SHIPPING_ORDER_ID));
             if (currentLocationLockSearch != null) {
                searchParameters.QueryModel.Items.Remove(currentLocationLockSearch );
             }
          }
          // Only lines whose picked quantity is not yet fully sown count as remaining work.
          lst =AutoMapperTool.Map<List<v_shipping_pick_order>, List<VShippingPickOrderWithSkipDTO>>(SearchGroupSku(searchParameters, n => n.SOWING_QTY< n.PICKED_QTY));
          // Setting the default changes the caller's PageInfo object, which was detached above but
          // is still the caller's.
          if (string.IsNullOrEmpty(pageInfo.SortField))
          {
             // Default order: by shipping order, then SKU.
             pageInfo.SortField = "SHIPPING_ORDER_ID,SKU_ID";
          }

          // Skip navigation runs only when there are rows and skip settings are given.
          if (lst.Count > 0 && skipSetting != null)
          {
             // At least a position or a skip field is needed; otherwise the code falls through to
             // plain first-row selection.
             if (skipSetting.Position != null || !string.IsNullOrEmpty(skipSetting.Field))
             {
                if (skipSetting.Position != null)
                {
                   // The caller's query model is changed in place: the order-id condition is
                   // swapped for the position conditions. The callback below then searches with
                   // these conditions.
                   var currentLocationLockSearch = searchParameters.QueryModel.Items.FirstOrDefault(n => n.Field == nameof(DTO.UnitMapping.VShippingPickOrder.SHIPPING_ORDER_ID));
                   if (currentLocationLockSearch != null)
                   {
                      searchParameters.QueryModel.Items.Remove(currentLocationLockSearch);
                   }
                   // The position conditions are added to the same query model that the callback
                   // below searches with.
                   searchParameters.QueryModel.Items.AddRange( skipSetting.Position.Items);
                }
                // Sorting comes before the skip index is worked out, because the index points into
                // this sorted order.
                lst = CommonMethod.OrderByType(lst, CommonMethod.SplitSortField(pageInfo.SortField)).ToList();
                lst.FillCompletedItem( skipSetting, () =>
                {

                   // This runs the search again with the current, possibly position-based,
                   // conditions and takes its first row.
                   return AutoMapperTool.Map<List<v_shipping_pick_order>, List<VShippingPickOrderWithSkipDTO>>(SearchGroupSku(searchParameters, n => n.SOWING_QTY < n.PICKED_QTY)).FirstOrDefault();
                });

                GoSkipProcessor<VShippingPickOrderWithSkipDTO> goSkipProcessor = new GoSkipProcessor<VShippingPickOrderWithSkipDTO>();
                // The returned index points into the list as it was sorted and filled above.
                var res = goSkipProcessor.CalcSkipIndex(lst, skipSetting);
                // An index outside the list gives null, not the first row.
                if (res >= 0 && res < lst.Count)
                {
                   return lst[res];
                }
                // Null here means the computed position is outside the remaining rows.
                return null;
             }
          }

          // With no skip settings, or no rows, this is the first row in sort order, or null when
          // nothing is left.
          lst = CommonMethod.OrderByType(lst, CommonMethod.SplitSortField(pageInfo.SortField)).ToList();

          // The default sort makes this the lowest shipping order and SKU that still has unsown
          // picked quantity.
          return lst.FirstOrDefault();
       }
    }
}
