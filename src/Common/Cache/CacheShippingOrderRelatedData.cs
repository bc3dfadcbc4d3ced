/*
 * Caches the rows of one or more shipping orders (orders, details, picks, process, partners,
 * transport, user fields, lots, histories, view rows) and answers the ShippingOrderRelatedData
 * lookups from that cache before going to the repository. Fill reads through base.Fill and the
 * repository, while InitData takes lists the caller already holds. Both store list references and
 * group rows by order id into dictionaries. The overrides then serve the order the base class has
 * registered (OrderId, IsRegistered), falling back to the base class, and also to the unit of work
 * once EnableUnitWorkCache is called. Reset clears only the per-order SKU list and registered
 * lines; the per-order caches stay across registrations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    using AllDetailSkuIdsType = Dictionary<string, List<string>>;

    /// <summary>
    /// 出库相关缓存数据
    /// </summary>
    public class CacheShippingOrderRelatedData : ShippingOrderRelatedData, IUnitWorkCache
    {
        /// <summary>
        /// Decides IsNoTracking and supplies the unit-of-work rows that GetDetails and GetPicks
        /// merge in.
        /// </summary>
        private readonly UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        /// <summary>
        /// Lists hold the rows of all loaded orders; the dictionaries below hold the same kind of
        /// rows keyed by SHIPPING_ORDER_ID (process by ORDER_ID).
        /// </summary>
        List<shipping_order> orders;
        List<v_shipping_list> vAllOrders;
        List<shipping_order_detail> details;
        Dictionary<string, List<v_shipping_detail_list>> vAllDetails;
        Dictionary<string, List<shipping_order_detail>> allDetails;
        Dictionary<string, List<shipping_detail_lot>> detailLots;
        List<shipping_detail_udf> detailUdfs;
        List<shipping_pick_detail> picks;
        Dictionary<string, List<shipping_pick_detail>> allPicks;
        List<shipping_process> orderProcess;
        Dictionary<string, List<shipping_process_list>> process;
        List<shipping_trade_partner> parters;
        List<shipping_transport> transports;
        List<shipping_udf> udfs;
        List<lot_attribute> lotAttrs;
        /// <summary>
        /// Keyed by LOT; set by FillInvLot and read by GetInvLot.
        /// </summary>
        Dictionary<string, inv_lot> invLotsMap;
        /// <summary>
        /// Keyed by LOT; set by FillLotAttr or built up by Fill(picks, lotAttrs), and checked first
        /// by GetLotAttr and HasRegLotAttrs.
        /// </summary>
        Dictionary<string, lot_attribute> lotAttrMap;
        Dictionary<string, string> pickIdMap;
        List<shipping_equipment_detail> equipmentDetails;
        Dictionary<string, List<shipping_detail_history>> historys;
        /// <summary>
        /// Highest pick sequence per order id; when it is non-null, HasMaxSeq is true.
        /// </summary>
        Dictionary<string, decimal> pickMaxSeqNoMap;
        Dictionary<string, List<shipping_stockup_detail>> allStockupDetails;
        // The stock-up line numbers handed out per order (SetStockupMaxLineId creates each order's map on first use).
        Dictionary<string, Dictionary<decimal, decimal>> allStockupMaxLineIds = new Dictionary<string, Dictionary<decimal, decimal>>();
        /// <summary>
        /// DTOs built by BuildOrderDTO, keyed by SHIPPING_ORDER_ID.
        /// </summary>
        Dictionary<string, ShippingOrderEditDTO> orderDTOs;
        // Set when Fill/InitData is handed the list of partners, transports or user fields: the rows GetParter, GetTransport
        // and GetUdf find are then already in that list and are not added to it again.
        bool hasParter;
        bool hasTransport;
        bool hasUdf;

        /// <summary>
        /// Distinct SKU ids per order id, built by Fill or added by GetDetailSkuIdsNew.
        /// </summary>
        AllDetailSkuIdsType allDetailSkuIds;

        /// <summary>
        /// Distinct SKU ids of the currently registered order, kept until Reset.
        /// </summary>
        List<string> detailSkuIds;

        /// <summary>
        /// Created on first access, so GetDetailSkuIdsNew can add to it even when Fill never built
        /// it.
        /// </summary>
        AllDetailSkuIdsType AllDetailSkuIds => allDetailSkuIds ??= new AllDetailSkuIdsType();

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="unitOfWorkWrap"></param>
        public CacheShippingOrderRelatedData(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(repo)
        {
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        /// <summary>With the repository and unit of work wrap of the work context.</summary>
        public CacheShippingOrderRelatedData(Quantum.Framework.IWmsWorkContext unity)
            : this(unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>(), unity.Resolve<UnitOfWorkWrap<scmwmsContext>>())
        {
        }

        /// <summary>With the current work context.</summary>
        public CacheShippingOrderRelatedData() : this(Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<Quantum.Framework.IWmsWorkContext>())
        {
        }

        public override bool IsNoTracking
        {
            get
            {
                // While the wrap uses new tracking, reads report no tracking whatever the base
                // holds; the setter still stores the base value, which comes back once
                // IsUsingNewTracking is false.
                if (unitOfWorkWrap.IsUsingNewTracking)
                {
                    return true;
                }

                return base.IsNoTracking;
            }

            set
            {
                base.IsNoTracking = value;
            }
        }

        /// <summary>
        /// 启用上下文缓存
        /// </summary>
        public void EnableUnitWorkCache()
        {
            // Turns on the unit-of-work merges in GetDetails, GetPicks and GetDetails(skuId); the
            // setter is private and nothing here sets it back to false.
            IsUsingUnitWorkCache = true;
        }

        /// <summary>
        /// 是否启用了上下文缓存
        /// </summary>
        public bool IsUsingUnitWorkCache { get; private set; }

        /// <summary>
        /// Loads the orders with their process, partners, transport, UDFs, details, picks and
        /// shipping histories, the last three narrowed by the filters.
        /// </summary>
        public void Fill(List<string> ids, Expression<Func<shipping_order_detail, bool>> detailFilter, Expression<Func<shipping_pick_detail, bool>> pickFilter, Expression<Func<shipping_detail_history, bool>> historyDetailsFilter)
        {
            // Empty lists are passed for base.Fill to fill. Stock-up and equipment details get
            // null. Because the partner, transport and user-field lists are non-null, hasParter,
            // hasTransport and hasUdf become true.
            Fill(ids, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), new List<shipping_order_detail>(),
                new List<shipping_trade_partner>(), new List<shipping_transport>(), new List<shipping_udf>(), null, null, new List<shipping_pick_detail>(), new List<shipping_detail_history>(),
                detailFilter, pickFilter, historyDetailsFilter);
        }

        /// <summary>
        /// 填充数据
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="orders"></param>
        /// <param name="orderProcess"></param>
        /// <param name="process"></param>
        /// <param name="details"></param>
        /// <param name="parters"></param>
        /// <param name="transports"></param>
        /// <param name="udfs"></param>
        /// <param name="stockupDetails"></param>
        /// <param name="equipmentDetails"></param>
        /// <param name="picks"></param>
        /// <param name="historyDetails"></param>
        /// <param name="detailFilter"></param>
        /// <param name="pickFilter"></param>
        /// <param name="historyDetailsFilter"></param>
        /// <param name="stockupDetailsFilter"></param>
        /// <param name="vorders"></param>
        /// <param name="vdetails"></param>
        /// <param name="detailSkuIds"></param>
        public void Fill(List<string> ids, List<shipping_order> orders = null, List<shipping_process> orderProcess = null, List<shipping_process_list> process = null, List<shipping_order_detail> details = null
            , List<shipping_trade_partner> parters = null, List<shipping_transport> transports = null, List<shipping_udf> udfs = null, List<shipping_stockup_detail> stockupDetails = null, List<shipping_equipment_detail> equipmentDetails = null, List<shipping_pick_detail> picks = null, List<shipping_detail_history> historyDetails = null
            , Expression<Func<shipping_order_detail, bool>> detailFilter = null, Expression<Func<shipping_pick_detail, bool>> pickFilter = null, Expression<Func<shipping_detail_history, bool>> historyDetailsFilter = null, Expression<Func<shipping_stockup_detail, bool>> stockupDetailsFilter = null
            , List<v_shipping_list> vorders = null, List<v_shipping_detail_list> vdetails = null, List<string> detailSkuIds = null)
        {
            // Each non-null list is kept by reference, so the caller, base.Fill and this cache all
            // share the same list instance.
            if (orders != null)
            {
                this.orders = orders;
            }
            if (orderProcess != null)
            {
                this.orderProcess = orderProcess;
            }
            if (details != null)
            {
                this.details = details;
            }
            if (parters != null)
            {
                this.parters = parters;
                hasParter = true;
            }
            if (transports != null)
            {
                this.transports = transports;
                hasTransport = true;
            }
            if (udfs != null)
            {
                this.udfs = udfs;
                hasUdf = true;
            }
            if (equipmentDetails != null)
            {
                this.equipmentDetails = equipmentDetails;
            }
            // The cast selects the base overload that takes a decimal list, passing it as null.
            // The groupings below come after this call, so they include whatever rows it puts into
            // the passed lists.
            base.Fill(ids, orders, orderProcess, process, details, parters, transports, udfs, stockupDetails, equipmentDetails, picks, historyDetails, (List<decimal>)null, detailFilter, pickFilter, historyDetailsFilter, stockupDetailsFilter);
            if (vorders != null)
            {
                // For a non-null vorders, reads the view rows of every id without tracking,
                // appends them to the caller's list and keeps that list as vAllOrders.
                var datas = repo.GetQueryableByQuery<v_shipping_list>(n => ids.Contains(n.SHIPPING_ORDER_ID), false).AsNoTracking().ToList();
                vorders.AddRange(datas);
                vAllOrders = vorders;
            }
            // An empty stock-up list leaves allStockupDetails untouched; if it was null, Stocks
            // then returns a fresh empty list.
            if (stockupDetails != null && stockupDetails.Count > 0)
            {
                allStockupDetails = stockupDetails.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());
            }
            if (details != null && details.Count > 0)
            {
                allDetails = details.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());
            }
            if (process != null)
            {
                this.process = process.GroupBy(n => n.ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());
            }
            if (picks != null)
            {
                this.picks = picks;
                allPicks = picks.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());
            }
            if (historyDetails != null)
            {
                historys = historyDetails.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());
            }
            if (vdetails != null)
            {
                // Blocks on the async query; vAllDetails is replaced only when at least one row
                // comes back.
                var datas = repo.GetByQueryAsync<v_shipping_detail_list>(n => ids.Contains(n.SHIPPING_ORDER_ID), true, true).Result;
                if (datas != null && datas.Any())
                {
                    vAllDetails = datas.GroupBy(g => g.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.ToList());
                }
            }
            // Only whether detailSkuIds is non-null matters; its contents are never read.
            if (detailSkuIds != null)
            {
                if (details != null)
                {
                    // Example: details of order A with SKUs S1, S1, S2 give A → [S1, S2].
                    allDetailSkuIds = details.GroupBy(n => n.SHIPPING_ORDER_ID)
                    .ToDictionary(n => n.Key, n => n.Select(s => s.SKU_ID).Distinct().ToList());
                }
                else
                {
                    // Without details, only the order id and SKU id columns are read, narrowed by
                    // the same detailFilter that applies to details.
                    var query = repo.GetQueryableByQuery<shipping_order_detail>(n => ids.Contains(n.SHIPPING_ORDER_ID), false).AsNoTracking();
                    if (detailFilter != null)
                    {
                        query = query.Where(detailFilter);
                    }
                    var tmpDatas = query.Select(s => new { SHIPPING_ORDER_ID = s.SHIPPING_ORDER_ID, SKU_ID = s.SKU_ID }).ToList();
                    allDetailSkuIds = tmpDatas.GroupBy(n => n.SHIPPING_ORDER_ID)
                        .ToDictionary(n => n.Key, n => n.Select(s => s.SKU_ID).Distinct().ToList());
                }
            }
        }

        /// <summary>
        /// 初始数据
        /// </summary>
        /// <param name="orders"></param>
        /// <param name="orderProcess"></param>
        /// <param name="process"></param>
        /// <param name="parters"></param>
        /// <param name="transports"></param>
        /// <param name="udfs"></param>
        /// <param name="details"></param>
        /// <param name="picks"></param>
        /// <param name="lotAttrs"></param>
        /// <param name="detailLots"></param>
        /// <param name="detailUdfs"></param>
        /// <param name="pickMaxSeqNoMap"></param>
        /// <param name="vdetails"></param>
        /// <param name="vorders"></param>
        public void InitData(List<shipping_order> orders = null, List<shipping_process> orderProcess = null, List<shipping_process_list> process = null
            , List<shipping_trade_partner> parters = null, List<shipping_transport> transports = null, List<shipping_udf> udfs = null
            , List<shipping_order_detail> details = null, List<shipping_pick_detail> picks = null, List<lot_attribute> lotAttrs = null, List<shipping_detail_lot> detailLots = null, List<shipping_detail_udf> detailUdfs = null, Dictionary<string, decimal> pickMaxSeqNoMap = null
            , List<v_shipping_detail_list> vdetails = null, List<v_shipping_list> vorders = null)
        {
            // Unlike Fill, reads nothing from the database; it only stores and groups the lists
            // the caller passes in.
            if (orders != null)
            {
                this.orders = orders;
            }
            if (orderProcess != null)
            {
                this.orderProcess = orderProcess;
            }
            if (process != null)
            {
                this.process = process.GroupBy(n => n.ORDER_ID)
                .ToDictionary(n => n.Key, n => n.ToList());
            }
            if (parters != null)
            {
                this.parters = parters;
                hasParter = true;
            }
            if (transports != null)
            {
                this.transports = transports;
                hasTransport = true;
            }
            if (udfs != null)
            {
                this.udfs = udfs;
                hasUdf = true;
            }
            if (details != null)
            {
                this.details = details;
                // Details, detail lots and detail user fields are also attached to the base class,
                // so its own lookups see them.
                base.AttachDetails(details);
                allDetails = details.GroupBy(n => n.SHIPPING_ORDER_ID)
                    .ToDictionary(n => n.Key, n => n.ToList());
            }
            if (detailLots != null)
            {
                base.AttachDetailLots(detailLots);
                this.detailLots = detailLots.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());
            }
            if (detailUdfs != null)
            {
                base.AttachDetailUdfs(detailUdfs);
                this.detailUdfs = detailUdfs;
            }
            if (picks != null)
            {
                this.picks = picks;
                allPicks = picks.GroupBy(n => n.SHIPPING_ORDER_ID)
                    .ToDictionary(n => n.Key, n => n.ToList());
            }
            if (lotAttrs != null)
            {
                this.lotAttrs = lotAttrs;
            }
            if (pickMaxSeqNoMap != null)
            {
                // Passing a map here turns on HasMaxSeq, MaxSeq and IncreaseMaxSeq.
                this.pickMaxSeqNoMap = pickMaxSeqNoMap;
            }
            if (vdetails != null)
            {
                vAllDetails = vdetails.GroupBy(n => n.SHIPPING_ORDER_ID)
                    .ToDictionary(n => n.Key, n => n.ToList());
            }
            if (vorders != null)
            {
                vAllOrders = vorders;
            }
        }

        /// <summary>
        /// 重置InitData传入的初始化数据，注册回来后会重新获取
        /// </summary>
        public void InitDataReset()
        {
            // Leaves vAllOrders, allPicks, historys, allStockupDetails, orderDTOs, lotAttrMap,
            // invLotsMap and allDetailSkuIds as they are.
            orders = null;
            orderProcess = null;
            process = null;
            parters = null;
            transports = null;
            udfs = null;
            // With the flags cleared, GetParter, GetTransport and GetUdf again add rows they fetch
            // to the lists.
            hasParter = hasTransport = hasUdf = false;
            details = null;
            allDetails = null;
            detailLots = null;
            detailUdfs = null;
            picks = null;
            lotAttrs = null;
            pickMaxSeqNoMap = null;
            vAllDetails = null;
        }

        /// <summary>
        /// 是否注册相同订单禁止刷新数据
        /// </summary>
        public bool IsRegisterSameOrderRrohibitRefreshData { get; set; }

        public override void Reset()
        {
            // Only the current order's SKU list and registered lines are dropped; the per-order
            // dictionaries and AllDetailSkuIds persist.
            base.Reset();
            detailSkuIds = null;
            lineIds = null;
        }

        private decimal[] lineIds;

        /// <summary>The first registered line (0 when no line is registered).</summary>
        public decimal LineId => lineIds != null && lineIds.Length > 0 ? lineIds[0] : 0;

        /// <summary>
        /// Narrows the current order to the given lines: GetDetails then returns only these lines
        /// until another order is registered.
        /// </summary>
        public void RegisterLines(params decimal[] lineIds)
        {
            // Calling with no arguments stores an empty array: LineId then gives 0 and
            // GetDetails() returns no rows.
            this.lineIds = lineIds;
        }

        public override bool HasMaxSeq
        {
            get
            {
                return pickMaxSeqNoMap != null;
            }
        }

        public override decimal MaxSeq
        {
            get
            {
                // Reads pickMaxSeqNoMap directly, so it needs HasMaxSeq to be true; an order
                // missing from the map reads as 0.
                if (!pickMaxSeqNoMap.ContainsKey(OrderId))
                {
                    return 0;
                }
                return pickMaxSeqNoMap[OrderId];
            }
        }

        public override void IncreaseMaxSeq()
        {
            // Does nothing while the map is null. Example: an order not in the map is added as 0
            // and then becomes 1; an order at 5 becomes 6.
            if (HasMaxSeq)
            {
                if (!pickMaxSeqNoMap.ContainsKey(OrderId))
                {
                    pickMaxSeqNoMap.Add(OrderId, 0);
                }
                pickMaxSeqNoMap[OrderId] = pickMaxSeqNoMap[OrderId] + 1;
            }
        }

        /// <summary>
        /// Created on first use so that GetParter can add to it; Transports, Udfs, Orders, VOrders
        /// and Picks follow the same pattern.
        /// </summary>
        public List<shipping_trade_partner> Parters
        {
            get
            {
                if (parters == null)
                {
                    parters = new List<shipping_trade_partner>();
                }
                return parters;
            }
        }

        public List<shipping_transport> Transports
        {
            get
            {
                if (transports == null)
                {
                    transports = new List<shipping_transport>();
                }
                return transports;
            }
        }

        public List<shipping_udf> Udfs
        {
            get
            {
                if (udfs == null)
                {
                    udfs = new List<shipping_udf>();
                }
                return udfs;
            }
        }

        public List<shipping_order> Orders
        {
            get
            {
                if (orders == null)
                {
                    orders = new List<shipping_order>();
                }
                return orders;
            }
        }

        public List<v_shipping_list> VOrders
        {
            get
            {
                if (vAllOrders == null)
                {
                    vAllOrders = new List<v_shipping_list>();
                }
                return vAllOrders;
            }
        }

        public List<shipping_pick_detail> Picks
        {
            get
            {
                if (picks == null)
                {
                    picks = new List<shipping_pick_detail>();
                }
                return picks;
            }
        }

        /// <summary>
        /// Flattens every order's stock-up rows into a new list, so adding to the result does not
        /// change the cache.
        /// </summary>
        public List<shipping_stockup_detail> Stocks
        {
            get
            {
                if (allStockupDetails == null)
                {
                    return new List<shipping_stockup_detail>();
                }
                return allStockupDetails.SelectMany(x => x.Value).ToList();
            }
        }

        /// <summary>
        /// 获取sku总数量
        /// </summary>
        /// <returns></returns>
        internal string[] GetDetailSkuIds()
        {
            // Reads the whole details list, so it covers every loaded order, not only the
            // registered one.
            if (details != null && details.Count > 0)
            {
                return details.Select(n => n.SKU_ID).Distinct().ToArray();
            }
            return new string[] { };
        }

        /// <summary>
        /// 根据当前Id获取sku总数量
        /// </summary>
        /// <returns></returns>
        public List<string> GetDetailSkuIdsNew()
        {
            // Returns the memoised list first. When no order is registered and nothing is
            // memoised, it returns null.
            if (detailSkuIds != null)
            {
                return detailSkuIds;
            }
            if (IsRegistered)
            {
                if (details != null)
                {
                    detailSkuIds = details.Select(n => n.SKU_ID).Distinct().ToList();
                    // The cached SKU ids are used only if their count equals the order's
                    // SKU_COUNT. Example: 3 distinct SKUs against SKU_COUNT 4 discards them and
                    // queries the database for this order.
                    if (detailSkuIds.Count != GetOrder().SKU_COUNT)
                    {
                        detailSkuIds = null;
                    }
                }
                if (detailSkuIds == null)
                {
                    detailSkuIds = repo.GetQueryableByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == OrderId, false)
                    .Select(n => n.SKU_ID).Distinct().ToList();
                }
                // The first list stored for an order is kept; later calls do not replace it.
                if (!AllDetailSkuIds.ContainsKey(OrderId))
                {
                    AllDetailSkuIds.Add(OrderId, detailSkuIds);
                }
            }
            return detailSkuIds;
        }

        /// <summary>
        /// Adds picks (such as those just allocated) to the cached picks and keeps the lot
        /// attributes of their lots: those in lotAttrs, plus the missing ones read into lotAttrs.
        /// </summary>
        public override void Fill(List<shipping_pick_detail> picks, List<lot_attribute> lotAttrs)
        {
            if (picks == null)
            {
                return;
            }
            // Picks already in the cache (by Contains) are skipped. The filtered rows are
            // materialised with ToList before AddRange, because the Where reads this.picks while
            // it is being added to.
            this.picks ??= new List<shipping_pick_detail>();
            this.picks.AddRange(picks.Where(n => !this.picks.Contains(n)).ToList());
            // Regroups all cached picks, so allPicks also includes the new ones.
            allPicks = this.picks.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());
            AttachPicks(this.picks);
            if (lotAttrs == null)
            {
                return;
            }
            // Example: lotAttrs holds L1, and the picks carry L1, L2 and an empty lot. Only L2 is
            // read, and its attributes are appended to the caller's lotAttrs.
            var knownLots = lotAttrs.Select(n => n.LOT).ToHashSet();
            var lots = picks.Select(n => n.LOT).Where(n => !string.IsNullOrEmpty(n) && !knownLots.Contains(n)).Distinct().ToList();
            if (lots.Count > 0)
            {
                lotAttrs.AddRange(repo.GetByQuery<lot_attribute>(n => lots.Contains(n.LOT), true, true));
            }
            this.lotAttrs ??= new List<lot_attribute>();
            lotAttrMap ??= new Dictionary<string, lot_attribute>();
            foreach (var lotAttr in lotAttrs.Where(n => n.LOT != null))
            {
                // this.lotAttrs gains only lots not yet in lotAttrMap, while the map always takes
                // the newest row for each LOT.
                if (!lotAttrMap.ContainsKey(lotAttr.LOT))
                {
                    this.lotAttrs.Add(lotAttr);
                }
                lotAttrMap[lotAttr.LOT] = lotAttr;
            }
            // The base class gets only the picks passed to this call, not the whole cached list.
            base.FillNew(picks, lotAttrs);
        }

        /// <summary>
        /// Replaces the attribute list and map outright. ToDictionary throws on a duplicate or null
        /// LOT. The base class gets every cached pick, even when lotAttrs is null.
        /// </summary>
        public void FillLotAttr(List<lot_attribute> lotAttrs)
        {
            base.FillNew(picks, lotAttrs);
            if (lotAttrs != null)
            {
                this.lotAttrs = lotAttrs;
                lotAttrMap = lotAttrs.ToDictionary(n => n.LOT, n => n);
            }
        }

        /// <summary>
        /// Replaces invLotsMap with the given lots keyed by LOT; duplicate LOT values make
        /// ToDictionary throw.
        /// </summary>
        public void FillInvLot(List<inv_lot> invLots)
        {
            base.Fill(picks, invLots);
            if (invLots != null)
            {
                invLotsMap = invLots.ToDictionary(n => n.LOT, n => n);
            }
        }

        /// <summary>
        /// When pickIdMap is set, the answer is just the given ids found among its keys, and filter
        /// is not applied; otherwise the query falls to GetContainerDetailPickIds.
        /// </summary>
        public override List<string> GetCacheContainerDetailPickIds(IEnumerable<string> pickIds, Expression<Func<shipping_container_detail, bool>> filter = null)
        {
            if (pickIdMap != null)
            {
                return pickIds.Where(n => pickIdMap.ContainsKey(n)).ToList();
            }
            return GetContainerDetailPickIds(pickIds, filter);
        }

        public override bool HasRegLotAttrs()
        {
            if (lotAttrMap != null && lotAttrMap.Count > 0)
            {
                return true;
            }
            return base.HasRegLotAttrs();
        }

        public override lot_attribute GetLotAttr(string lotId)
        {
            if (lotAttrMap != null && lotAttrMap.ContainsKey(lotId))
            {
                return lotAttrMap[lotId];
            }
            return base.GetLotAttr(lotId);
        }

        /// <summary>
        /// Unlike GetLotAttr, there is no fallback to the base class: a lot that is not cached
        /// gives null.
        /// </summary>
        public override inv_lot GetInvLot(string lotId)
        {
            if (invLotsMap != null && invLotsMap.ContainsKey(lotId))
            {
                return invLotsMap[lotId];
            }
            return null;
        }

        public override shipping_trade_partner GetParter()
        {
            var data = base.GetParter();
            // A partner read from the database is added to the shared list, once (not when the list was handed in).
            if (!hasParter && data != null && !Parters.Contains(data))
            {
                Parters.Add(data);
            }
            return data;
        }

        /// <summary>
        /// Same rule as GetParter, applied to the transport list.
        /// </summary>
        public override shipping_transport GetTransport()
        {
            var data = base.GetTransport();
            if (!hasTransport && data != null && !Transports.Contains(data))
            {
                Transports.Add(data);
            }
            return data;
        }

        public override shipping_udf GetUdf()
        {
            var data = base.GetUdf();
            if (!hasUdf && data != null && !Udfs.Contains(data))
            {
                Udfs.Add(data);
            }
            return data;
        }

        public override List<shipping_order_detail> GetDetails(ICollection<decimal> lineIds)
        {
            var pdatas = GetCurrentDetails();
            if (pdatas != null)
            {
                return pdatas.Where(n => lineIds.Contains(n.LINE_ID)).ToList();
            }
            if (IsUsingUnitWorkCache)
            {
                var tmpDatas = unitOfWorkWrap.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == OrderId && lineIds.Contains(n.LINE_ID), null).ToList();
                if (tmpDatas.Count == lineIds.Count)
                {
                    return tmpDatas;
                }
            }
            return base.GetDetails(lineIds);
        }

        public override List<shipping_order_detail> GetDetails()
        {
            var details = base.GetDetails();
            // Merges unit-of-work rows only when this.details was loaded. If the first row is
            // already present, the whole batch is treated as present and nothing is added.
            if (IsUsingUnitWorkCache && this.details != null)
            {
                var tmpDatas = unitOfWorkWrap.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == OrderId, null).ToList();
                if (tmpDatas.Count > 0)
                {
                    if (!this.details.Contains(tmpDatas.First()))
                    {
                        this.details.AddRange(tmpDatas);
                        // The rows also go into the returned list when it is a different list from
                        // this.details; otherwise they would be added to the same list twice.
                        if (this.details != details)
                        {
                            details.AddRange(tmpDatas);
                        }
                    }
                }
            }
            // Lines set by RegisterLines narrow the result, without changing the cached list.
            if (lineIds != null)
            {
                return details.Where(n => lineIds.Contains(n.LINE_ID)).ToList();
            }
            return details;
        }

        public override List<shipping_pick_detail> GetPicks()
        {
            var details = base.GetPicks();
            // Same merge as GetDetails(), using the base's pick list: the first unit-of-work row
            // decides whether the batch is added.
            if (IsUsingUnitWorkCache && base.Picks != null)
            {
                var tmpDatas = unitOfWorkWrap.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == OrderId, null).ToList();
                if (tmpDatas.Count > 0)
                {
                    if (!base.Picks.Contains(tmpDatas.First()))
                    {
                        base.Picks.AddRange(tmpDatas);
                        if (base.Picks != details)
                        {
                            details.AddRange(tmpDatas);
                        }
                    }
                }
            }
            return details;
        }

        public override void SetStockupMaxLineId(decimal lineId, decimal maxLineId)
        {
            // On the first call for an order, creates that order's line map and hands it to the
            // base via SetStockupMaxLineIds; later calls for the same order reuse it, and a map is
            // kept for every order seen.
            if (!allStockupMaxLineIds.ContainsKey(OrderId))
            {
                allStockupMaxLineIds.Add(OrderId, new Dictionary<decimal, decimal>());
                SetStockupMaxLineIds(allStockupMaxLineIds[OrderId]);
            }
            base.SetStockupMaxLineId(lineId, maxLineId);
        }

        public override ShippingOrderEditDTO BuildOrderDTO()
        {
            // A stored DTO is returned only while an order is registered. Otherwise a new one is
            // built and added under its SHIPPING_ORDER_ID, and Add throws if that id is already
            // stored.
            if (orderDTOs != null && IsRegistered)
            {
                if (orderDTOs.ContainsKey(OrderId))
                {
                    return orderDTOs[OrderId];
                }
            }
            var tmpV = base.BuildOrderDTO();
            if (tmpV != null)
            {
                if (orderDTOs == null)
                {
                    orderDTOs = new Dictionary<string, ShippingOrderEditDTO>();
                }
                orderDTOs.Add(tmpV.SHIPPING_ORDER_ID, tmpV);
            }
            return tmpV;
        }

        /// <summary>
        /// Flattens the histories of all loaded orders into a new list; with no histories loaded,
        /// gives an empty list.
        /// </summary>
        public List<shipping_detail_history> GetAllShippingDetailHistorys()
        {
            if (historys != null)
            {
                return historys.SelectMany(x => x.Value).ToList();
            }
            return new List<shipping_detail_history>();
        }

        public List<shipping_order_detail> GetAllShippingDetails()
        {
            if (allDetails != null)
            {
                return allDetails.SelectMany(x => x.Value).ToList();
            }
            return new List<shipping_order_detail>();
        }

        /// <summary>
        /// Filters the base class's details by SKU. Without them, gives an empty list when no order
        /// is registered, and otherwise queries the registered order's rows for that SKU.
        /// </summary>
        public List<shipping_order_detail> GetDetails(string skuId)
        {
            if (base.details != null)
            {
                return base.details.Where(n => n.SKU_ID == skuId).ToList();
            }
            if (!IsRegistered)
            {
                return new List<shipping_order_detail>();
            }
            var datas = repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == OrderId && n.SKU_ID == skuId, true);
            if (IsUsingUnitWorkCache)
            {
                var tmpDatas = unitOfWorkWrap.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == OrderId && n.SKU_ID == skuId, null).ToList();
                // Unit-of-work rows are appended only when the first of them is not among the
                // queried rows, the same batch rule as in GetDetails().
                if (tmpDatas.Count > 0 && !datas.Contains(tmpDatas.First()))
                {
                    datas.AddRange(tmpDatas);
                }
            }
            return datas;
        }
    }
}
