using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.DTO.Other
{
    /// <summary>
    /// The data of the outbound order being processed, read once and shared by the processors.
    /// Fill loads the data of many orders at once (into the lists the caller passes, which the
    /// caller can then use too); Register picks the current order; SetData hands in data the caller
    /// already has. Whatever is neither filled nor set is read from the database on first use and
    /// kept until another order is registered or Reset is called.
    /// </summary>
    public abstract class ShippingOrderRelatedData
    {
        protected readonly CrudRepositoryBase repo;

        protected ShippingOrderRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>Whether the rows read from the database are left untracked.</summary>
        public virtual bool IsNoTracking { get; set; }

        /// <summary>The registered (current) order.</summary>
        public string OrderId { get; set; }

        public bool IsRegistered => !string.IsNullOrEmpty(OrderId);

        // Data of many orders, from Fill and the Attach methods, by order id.
        private HashSet<string> filledIds;
        private Dictionary<string, shipping_order> allOrders;
        private Dictionary<string, shipping_process> allOrderProcess;
        private Dictionary<string, List<shipping_process_list>> allProcess;
        private Dictionary<string, List<shipping_order_detail>> allDetails;
        private Dictionary<string, List<shipping_detail_lot>> allDetailLots;
        private Dictionary<string, List<shipping_detail_udf>> allDetailUdfs;
        private Dictionary<string, shipping_trade_partner> allParters;
        private Dictionary<string, shipping_transport> allTransports;
        private Dictionary<string, shipping_udf> allUdfs;
        private Dictionary<string, List<shipping_stockup_detail>> allStockups;
        private Dictionary<string, List<shipping_equipment_detail>> allEquipments;
        private Dictionary<string, List<shipping_pick_detail>> allPicks;
        private Dictionary<string, List<shipping_detail_history>> allHistorys;
        private Dictionary<string, lot_attribute> lotAttrMap;
        private Dictionary<string, inv_lot> invLotMap;

        // Data of the registered order.
        private shipping_order order;
        private shipping_process orderProcess;
        private List<shipping_process_list> process;
        private v_shipping_list vOrder;
        private List<v_shipping_detail_list> vDetails;
        protected List<shipping_order_detail> details;
        private List<shipping_detail_lot> detailLots;
        private List<shipping_detail_udf> detailUdfs;
        private shipping_trade_partner parter;
        private shipping_transport transport;
        private shipping_udf udf;
        private List<shipping_stockup_detail> stockups;
        private List<shipping_equipment_detail> equipments;
        private List<shipping_detail_history> historys;
        private bool parterLoaded;
        private bool transportLoaded;
        private bool udfLoaded;
        private decimal? maxSeq;
        private Dictionary<decimal, decimal> stockupMaxLineIds;

        /// <summary>The pick lines of the registered order, once read.</summary>
        public List<shipping_pick_detail> Picks { get; protected set; }

        /// <summary>
        /// Makes orderId the current order. Registering another order drops the data read for the
        /// previous one; registering the same order again keeps it unless a detail filter is given.
        /// The filter, when given, limits the order lines read (GetDetails) to those that pass it.
        /// </summary>
        public virtual void Register(string orderId, Expression<System.Func<shipping_order_detail, bool>> detailFilter = null)
        {
            if (detailFilter == null && orderId == OrderId)
            {
                if (registeredLineIds != null)
                {
                    registeredLineIds = null;
                    details = null;
                }
                return;
            }
            Reset();
            OrderId = orderId;
            registeredDetailFilter = detailFilter;
            registeredLineIds = null;
        }

        private Expression<System.Func<shipping_order_detail, bool>> registeredDetailFilter;
        private List<decimal> registeredLineIds;

        /// <summary>
        /// Limits the lines of the current order that GetDetails reads to <paramref name="lineIds"/>
        /// (null: all lines again). Registering an order clears it.
        /// </summary>
        public virtual void RegisterLines(IEnumerable<decimal> lineIds)
        {
            registeredLineIds = lineIds?.Distinct().ToList();
            details = null;
        }

        /// <summary>Makes the given order the current order and keeps its header.</summary>
        public virtual void Register(shipping_order order)
        {
            Register(order?.SHIPPING_ORDER_ID);
            this.order = order;
        }

        /// <summary>Whether orderId is the current order or one of the filled orders.</summary>
        public bool IsRegisteredOrder(string orderId)
        {
            return orderId != null && (orderId == OrderId || (filledIds != null && filledIds.Contains(orderId)));
        }

        /// <summary>Drops the data of the current order.</summary>
        public virtual void Reset()
        {
            order = null;
            vOrder = null;
            vDetails = null;
            orderProcess = null;
            process = null;
            details = null;
            detailLots = null;
            detailUdfs = null;
            parter = null;
            transport = null;
            udf = null;
            parterLoaded = transportLoaded = udfLoaded = false;
            stockups = null;
            equipments = null;
            historys = null;
            Picks = null;
            maxSeq = null;
            stockupMaxLineIds = null;
        }

        /// <summary>Reads the header of the current order again from the database.</summary>
        public void ReloadOrder()
        {
            order = IsRegistered ? repo.Get<shipping_order>(n => n.SHIPPING_ORDER_ID == OrderId, IsNoTracking) : null;
        }

        /// <summary>
        /// Hands in data of the current order that the caller has already read; null leaves that
        /// part to be read on first use. vShippingList and shippingOrderDetailViews are the order's
        /// view rows, which GetVOrder / GetVDetail(lineId) then return.
        /// </summary>
        public virtual void SetData(shipping_order order = null, shipping_process process = null, List<shipping_process_list> processLists = null,
            List<shipping_order_detail> orderDetails = null, List<shipping_order_detail> data5 = null, List<shipping_pick_detail> picks = null,
            List<lot_attribute> data7 = null, shipping_trade_partner data8 = null, shipping_transport data9 = null, shipping_udf data10 = null,
            List<shipping_stockup_detail> data11 = null, List<shipping_equipment_detail> data12 = null,
            v_shipping_list vShippingList = null, List<v_shipping_detail_list> shippingOrderDetailViews = null)
        {
            if (order != null)
            {
                if (!IsRegistered)
                {
                    OrderId = order.SHIPPING_ORDER_ID;
                }
                this.order = order;
            }
            if (process != null) orderProcess = process;
            if (processLists != null) this.process = processLists;
            if (orderDetails != null) details = orderDetails;
            else if (data5 != null) details = data5;
            if (picks != null) Picks = picks;
            if (data7 != null) FillNew(Picks, data7);
            if (data8 != null) { parter = data8; parterLoaded = true; }
            if (data9 != null) { transport = data9; transportLoaded = true; }
            if (data10 != null) { udf = data10; udfLoaded = true; }
            if (data11 != null) stockups = data11;
            if (data12 != null) equipments = data12;
            if (vShippingList != null)
            {
                if (!IsRegistered)
                {
                    OrderId = vShippingList.SHIPPING_ORDER_ID;
                }
                vOrder = vShippingList;
            }
            if (shippingOrderDetailViews != null) vDetails = shippingOrderDetailViews;
        }

        /// <summary>
        /// Reads the data of the given orders: each list that is passed (not null) gets the rows
        /// of those orders added, and they serve the orders registered afterwards. The filters
        /// narrow the details, picks, history and stock-up lines read; lineIds narrows the details.
        /// </summary>
        public void Fill(List<string> ids, List<shipping_order> orders = null, List<shipping_process> orderProcess = null, List<shipping_process_list> process = null,
            List<shipping_order_detail> details = null, List<shipping_trade_partner> parters = null, List<shipping_transport> transports = null, List<shipping_udf> udfs = null,
            List<shipping_stockup_detail> stockupDetails = null, List<shipping_equipment_detail> equipmentDetails = null, List<shipping_pick_detail> picks = null,
            List<shipping_detail_history> historyDetails = null, List<decimal> lineIds = null,
            Expression<System.Func<shipping_order_detail, bool>> detailFilter = null, Expression<System.Func<shipping_pick_detail, bool>> pickFilter = null,
            Expression<System.Func<shipping_detail_history, bool>> historyDetailsFilter = null, Expression<System.Func<shipping_stockup_detail, bool>> stockupDetailsFilter = null)
        {
            if (ids == null || ids.Count == 0)
            {
                return;
            }
            ids = ids.Distinct().ToList();
            filledIds ??= new HashSet<string>();
            filledIds.UnionWith(ids);
            if (orders != null)
            {
                orders.AddRange(repo.GetByQuery<shipping_order>(n => ids.Contains(n.SHIPPING_ORDER_ID), true, IsNoTracking));
                allOrders = Merge(allOrders, orders.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.First()));
            }
            if (orderProcess != null)
            {
                orderProcess.AddRange(repo.GetByQuery<shipping_process>(n => ids.Contains(n.ORDER_ID), true, IsNoTracking));
                allOrderProcess = Merge(allOrderProcess, orderProcess.GroupBy(n => n.ORDER_ID).ToDictionary(n => n.Key, n => n.First()));
            }
            if (process != null)
            {
                process.AddRange(repo.GetByQuery<shipping_process_list>(n => ids.Contains(n.ORDER_ID), true, IsNoTracking));
                allProcess = Merge(allProcess, process.GroupBy(n => n.ORDER_ID).ToDictionary(n => n.Key, n => n.ToList()));
            }
            if (details != null)
            {
                var query = repo.GetQueryableByQuery<shipping_order_detail>(n => ids.Contains(n.SHIPPING_ORDER_ID), IsNoTracking);
                if (detailFilter != null)
                {
                    query = query.Where(detailFilter);
                }
                var rows = query.ToList();
                if (lineIds != null)
                {
                    rows = rows.Where(n => lineIds.Any(l => l == n.LINE_ID)).ToList();
                }
                details.AddRange(rows);
                AttachDetails(details);
            }
            if (parters != null)
            {
                parters.AddRange(repo.GetByQuery<shipping_trade_partner>(n => ids.Contains(n.SHIPPING_ORDER_ID), true, IsNoTracking));
                allParters = Merge(allParters, parters.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.First()));
            }
            if (transports != null)
            {
                transports.AddRange(repo.GetByQuery<shipping_transport>(n => ids.Contains(n.SHIPPING_ORDER_ID), true, IsNoTracking));
                allTransports = Merge(allTransports, transports.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.First()));
            }
            if (udfs != null)
            {
                udfs.AddRange(repo.GetByQuery<shipping_udf>(n => ids.Contains(n.SHIPPING_ORDER_ID), true, IsNoTracking));
                allUdfs = Merge(allUdfs, udfs.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.First()));
            }
            if (stockupDetails != null)
            {
                var query = repo.GetQueryableByQuery<shipping_stockup_detail>(n => ids.Contains(n.SHIPPING_ORDER_ID), IsNoTracking);
                if (stockupDetailsFilter != null)
                {
                    query = query.Where(stockupDetailsFilter);
                }
                stockupDetails.AddRange(query.ToList());
                allStockups = Merge(allStockups, stockupDetails.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList()));
            }
            if (equipmentDetails != null)
            {
                equipmentDetails.AddRange(repo.GetByQuery<shipping_equipment_detail>(n => ids.Contains(n.SHIPPING_ORDER_ID), true, IsNoTracking));
                allEquipments = Merge(allEquipments, equipmentDetails.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList()));
            }
            if (picks != null)
            {
                var query = repo.GetQueryableByQuery<shipping_pick_detail>(n => ids.Contains(n.SHIPPING_ORDER_ID), IsNoTracking);
                if (pickFilter != null)
                {
                    query = query.Where(pickFilter);
                }
                picks.AddRange(query.ToList());
                AttachPicks(picks);
            }
            if (historyDetails != null)
            {
                var query = repo.GetQueryableByQuery<shipping_detail_history>(n => ids.Contains(n.SHIPPING_ORDER_ID), IsNoTracking);
                if (historyDetailsFilter != null)
                {
                    query = query.Where(historyDetailsFilter);
                }
                historyDetails.AddRange(query.ToList());
                allHistorys = Merge(allHistorys, historyDetails.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList()));
            }
        }

        /// <summary>Reads the order list view rows (v_shipping_list) of the given orders into <paramref name="orders"/>.</summary>
        public void Fill(List<string> ids, List<v_shipping_list> orders)
        {
            if (ids == null || ids.Count == 0 || orders == null)
            {
                return;
            }
            var distinctIds = ids.Distinct().ToList();
            orders.AddRange(repo.GetByQuery<v_shipping_list>(n => distinctIds.Contains(n.SHIPPING_ORDER_ID), true, true));
        }

        /// <summary>
        /// Reads, for the orders of the given picks, their details and the lot attributes of the
        /// picked lots into the lists passed (when not null).
        /// </summary>
        public void Fill(IEnumerable<IGrouping<string, shipping_pick_detail>> picks, List<shipping_order_detail> details = null, List<lot_attribute> lotAttrs = null)
        {
            var groups = picks?.ToList() ?? new List<IGrouping<string, shipping_pick_detail>>();
            var ids = groups.Select(n => n.Key).Distinct().ToList();
            var pickRows = groups.SelectMany(n => n).ToList();
            AttachPicks(pickRows);
            if (details != null && ids.Count > 0)
            {
                details.AddRange(repo.GetByQuery<shipping_order_detail>(n => ids.Contains(n.SHIPPING_ORDER_ID), true, IsNoTracking));
                AttachDetails(details);
            }
            if (lotAttrs != null)
            {
                var lots = pickRows.Select(n => n.LOT).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
                if (lots.Count > 0)
                {
                    lotAttrs.AddRange(repo.GetByQuery<lot_attribute>(n => lots.Contains(n.LOT), true, true));
                }
                FillNew(pickRows, lotAttrs);
            }
        }

        /// <summary>
        /// Adds the picks (such as those just allocated) to the data held and keeps the lot attributes of
        /// their lots (GetLotAttr).
        /// </summary>
        public virtual void Fill(List<shipping_pick_detail> picks, List<lot_attribute> lotAttrs)
        {
            if (picks == null)
            {
                return;
            }
            AttachPicks(picks);
            FillNew(picks, lotAttrs);
        }

        /// <summary>Keeps the lot attributes for GetLotAttr.</summary>
        protected void FillNew(List<shipping_pick_detail> picks, List<lot_attribute> lotAttrs)
        {
            if (lotAttrs == null)
            {
                return;
            }
            lotAttrMap ??= new Dictionary<string, lot_attribute>();
            foreach (var lotAttr in lotAttrs.Where(n => n.LOT != null))
            {
                lotAttrMap[lotAttr.LOT] = lotAttr;
            }
        }

        /// <summary>Keeps the inventory lots for GetInvLot.</summary>
        protected void Fill(List<shipping_pick_detail> picks, List<inv_lot> invLots)
        {
            if (invLots == null)
            {
                return;
            }
            invLotMap ??= new Dictionary<string, inv_lot>();
            foreach (var invLot in invLots.Where(n => n.LOT != null))
            {
                invLotMap[invLot.LOT] = invLot;
            }
        }

        public void AttachDetails(List<shipping_order_detail> details)
        {
            if (details != null)
            {
                allDetails = Merge(allDetails, details.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList()));
            }
        }

        public void AttachDetailLots(List<shipping_detail_lot> detailLots)
        {
            if (detailLots != null)
            {
                allDetailLots = Merge(allDetailLots, detailLots.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList()));
            }
        }

        public void AttachDetailUdfs(List<shipping_detail_udf> detailUdfs)
        {
            if (detailUdfs != null)
            {
                allDetailUdfs = Merge(allDetailUdfs, detailUdfs.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList()));
            }
        }

        public void AttachPicks(List<shipping_pick_detail> picks)
        {
            if (picks != null)
            {
                allPicks = Merge(allPicks, picks.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList()));
            }
        }

        public shipping_order GetOrder()
        {
            if (order == null && IsRegistered)
            {
                order = From(allOrders) ?? repo.Get<shipping_order>(n => n.SHIPPING_ORDER_ID == OrderId, IsNoTracking);
            }
            return order;
        }

        public v_shipping_list GetVOrder()
        {
            if (vOrder != null && vOrder.SHIPPING_ORDER_ID == OrderId)
            {
                return vOrder;
            }
            return IsRegistered ? repo.Get<v_shipping_list>(n => n.SHIPPING_ORDER_ID == OrderId, true) : null;
        }

        public shipping_process GetOrderProcess()
        {
            if (orderProcess == null && IsRegistered)
            {
                orderProcess = From(allOrderProcess) ?? repo.Get<shipping_process>(n => n.ORDER_ID == OrderId, IsNoTracking);
            }
            return orderProcess;
        }

        /// <summary>The process steps of the current order.</summary>
        public List<shipping_process_list> GetAllProcess()
        {
            if (process == null)
            {
                process = !IsRegistered ? new List<shipping_process_list>()
                    : From(allProcess) ?? repo.GetByQuery<shipping_process_list>(n => n.ORDER_ID == OrderId, true, IsNoTracking);
            }
            return process;
        }

        /// <summary>The process step of the current order for the given step code.</summary>
        public shipping_process_list GetProcess(int step)
        {
            return GetAllProcess().FirstOrDefault(n => n.EXECUTE_OPSTEP_SC == step);
        }

        /// <summary>The step before the given one in the order's flow (by sequence number).</summary>
        public shipping_process_list GetPreviousProcess(int step)
        {
            var all = GetAllProcess().OrderBy(n => n.SEQ_NO).ToList();
            int index = all.FindIndex(n => n.EXECUTE_OPSTEP_SC == step);
            return index > 0 ? all[index - 1] : null;
        }

        public virtual List<shipping_order_detail> GetDetails()
        {
            if (details == null)
            {
                details = !IsRegistered ? new List<shipping_order_detail>()
                    : From(allDetails) ?? repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == OrderId, true, IsNoTracking);
                if (registeredDetailFilter != null)
                {
                    details = details.Where(registeredDetailFilter.Compile()).ToList();
                }
                if (registeredLineIds != null)
                {
                    details = details.Where(n => registeredLineIds.Contains(n.LINE_ID)).ToList();
                }
            }
            return details;
        }

        /// <summary>The lines of the current order that match <paramref name="conditions"/>.</summary>
        public List<shipping_order_detail> GetDetails(System.Func<shipping_order_detail, bool> conditions)
        {
            return conditions == null ? GetDetails() : GetDetails().Where(conditions).ToList();
        }

        /// <summary>
        /// The details of the current order when they are already at hand (set, filled or read
        /// before), without reading the database; otherwise null.
        /// </summary>
        protected List<shipping_order_detail> GetCurrentDetails()
        {
            if (details == null && allDetails != null && OrderId != null && allDetails.TryGetValue(OrderId, out var filled))
            {
                details = filled;
            }
            return details;
        }

        public virtual List<shipping_order_detail> GetDetails(ICollection<decimal> lineIds)
        {
            return GetDetails().Where(n => lineIds.Any(l => l == n.LINE_ID)).ToList();
        }

        public shipping_order_detail GetDetail(decimal lineId)
        {
            return GetDetails().FirstOrDefault(n => n.LINE_ID == lineId);
        }

        public v_shipping_detail_list GetVDetail(decimal lineId)
        {
            var handed = vDetails?.FirstOrDefault(n => n.SHIPPING_ORDER_ID == OrderId && n.LINE_ID == lineId);
            if (handed != null)
            {
                return handed;
            }
            return IsRegistered ? repo.Get<v_shipping_detail_list>(n => n.SHIPPING_ORDER_ID == OrderId && n.LINE_ID == lineId, true) : null;
        }

        public List<shipping_detail_lot> GetDetailLots()
        {
            if (detailLots == null)
            {
                detailLots = !IsRegistered ? new List<shipping_detail_lot>()
                    : From(allDetailLots) ?? repo.GetByQuery<shipping_detail_lot>(n => n.SHIPPING_ORDER_ID == OrderId, true, IsNoTracking);
            }
            return detailLots;
        }

        public shipping_detail_lot GetDetailLot(decimal lineId)
        {
            return GetDetailLots().FirstOrDefault(n => n.LINE_ID == lineId);
        }

        public List<shipping_detail_udf> GetDetailUdfs()
        {
            if (detailUdfs == null)
            {
                detailUdfs = !IsRegistered ? new List<shipping_detail_udf>()
                    : From(allDetailUdfs) ?? repo.GetByQuery<shipping_detail_udf>(n => n.SHIPPING_ORDER_ID == OrderId, true, IsNoTracking);
            }
            return detailUdfs;
        }

        public shipping_detail_udf GetDetailUdf(decimal lineId)
        {
            return GetDetailUdfs().FirstOrDefault(n => n.LINE_ID == lineId);
        }

        public virtual List<shipping_pick_detail> GetPicks()
        {
            if (Picks == null)
            {
                Picks = !IsRegistered ? new List<shipping_pick_detail>()
                    : From(allPicks) ?? repo.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == OrderId, true, IsNoTracking);
            }
            return Picks;
        }

        /// <summary>
        /// The pick lines matching the filter: among the picks of every filled order (and the current one) when
        /// orders were filled, else among the current order's.
        /// </summary>
        public List<shipping_pick_detail> GetPicks(System.Func<shipping_pick_detail, bool> filter)
        {
            IEnumerable<shipping_pick_detail> source = GetPicks();
            if (allPicks != null)
            {
                source = allPicks.Values.SelectMany(n => n).Concat(IsRegistered && !allPicks.ContainsKey(OrderId) ? source : Enumerable.Empty<shipping_pick_detail>());
            }
            return filter == null ? source.ToList() : source.Where(filter).ToList();
        }

        public virtual shipping_trade_partner GetParter()
        {
            if (!parterLoaded && IsRegistered)
            {
                parter = From(allParters) ?? repo.Get<shipping_trade_partner>(n => n.SHIPPING_ORDER_ID == OrderId, IsNoTracking);
                parterLoaded = true;
            }
            return parter;
        }

        public virtual shipping_transport GetTransport()
        {
            if (!transportLoaded && IsRegistered)
            {
                transport = From(allTransports) ?? repo.Get<shipping_transport>(n => n.SHIPPING_ORDER_ID == OrderId, IsNoTracking);
                transportLoaded = true;
            }
            return transport;
        }

        public virtual shipping_udf GetUdf()
        {
            if (!udfLoaded && IsRegistered)
            {
                udf = From(allUdfs) ?? repo.Get<shipping_udf>(n => n.SHIPPING_ORDER_ID == OrderId, IsNoTracking);
                udfLoaded = true;
            }
            return udf;
        }

        /// <summary>The stock-up lines of the registered order that match <paramref name="filter"/>.</summary>
        public List<shipping_stockup_detail> GetStockupDetails(Func<shipping_stockup_detail, bool> filter)
        {
            return filter == null ? GetStockupDetails() : GetStockupDetails().Where(filter).ToList();
        }

        public List<shipping_stockup_detail> GetStockupDetails()
        {
            if (stockups == null)
            {
                stockups = !IsRegistered ? new List<shipping_stockup_detail>()
                    : From(allStockups) ?? repo.GetByQuery<shipping_stockup_detail>(n => n.SHIPPING_ORDER_ID == OrderId, true, IsNoTracking);
            }
            return stockups;
        }

        public List<shipping_equipment_detail> GetEquipmentDetails()
        {
            if (equipments == null)
            {
                equipments = !IsRegistered ? new List<shipping_equipment_detail>()
                    : From(allEquipments) ?? repo.GetByQuery<shipping_equipment_detail>(n => n.SHIPPING_ORDER_ID == OrderId, true, IsNoTracking);
            }
            return equipments;
        }

        /// <summary>The shipping history lines of the current order that match the filter.</summary>
        public List<shipping_detail_history> GetShippingHistoryDetails(Expression<System.Func<shipping_detail_history, bool>> filter)
        {
            return filter == null ? GetShippingHistoryDetails() : GetShippingHistoryDetails().AsQueryable().Where(filter).ToList();
        }

        public List<shipping_detail_history> GetShippingHistoryDetails()
        {
            if (historys == null)
            {
                historys = !IsRegistered ? new List<shipping_detail_history>()
                    : From(allHistorys) ?? repo.GetByQuery<shipping_detail_history>(n => n.SHIPPING_ORDER_ID == OrderId, true, IsNoTracking);
            }
            return historys;
        }

        public List<shipping_preallocate_detail> GetPreAllocateDetails(Expression<System.Func<shipping_preallocate_detail, bool>> filter = null)
        {
            if (!IsRegistered)
            {
                return new List<shipping_preallocate_detail>();
            }
            var query = repo.GetQueryableByQuery<shipping_preallocate_detail>(n => n.SHIPPING_ORDER_ID == OrderId, IsNoTracking);
            if (filter != null)
            {
                query = query.Where(filter);
            }
            return query.ToList();
        }

        /// <summary>The containers (SHIPPING_CONTAINER_ID) holding each pick line of the current order, by pick id.</summary>
        public Dictionary<string, List<string>> GetShippingContainerDetails()
        {
            if (!IsRegistered)
            {
                return new Dictionary<string, List<string>>();
            }
            return repo.GetByQuery<shipping_container_detail>(n => n.SHIPPING_ORDER_ID == OrderId, true, true)
                .Where(n => n.PICK_ID != null)
                .GroupBy(n => n.PICK_ID)
                .ToDictionary(n => n.Key, n => n.Select(d => d.SHIPPING_CONTAINER_ID).Distinct().ToList());
        }

        /// <summary>
        /// The work status rows (shipping_container_status, ORDER_ID = container id) of each container of the
        /// current order, by container id; a container without rows has an empty list.
        /// </summary>
        public Dictionary<string, List<shipping_container_status>> GetShippingContainerStatus()
        {
            if (!IsRegistered)
            {
                return new Dictionary<string, List<shipping_container_status>>();
            }
            var containerIds = GetShippingContainerDetails().Values.SelectMany(n => n).Distinct().ToList();
            var rows = repo.GetByQuery<shipping_container_status>(n => containerIds.Contains(n.ORDER_ID), true, true);
            return containerIds.ToDictionary(id => id, id => rows.Where(n => n.ORDER_ID == id).ToList());
        }

        /// <summary>The given pick ids that already have a container line.</summary>
        public virtual List<string> GetCacheContainerDetailPickIds(IEnumerable<string> pickIds, Expression<System.Func<shipping_container_detail, bool>> filter = null)
        {
            return GetContainerDetailPickIds(pickIds, filter);
        }

        protected List<string> GetContainerDetailPickIds(IEnumerable<string> pickIds, Expression<System.Func<shipping_container_detail, bool>> filter = null)
        {
            var ids = pickIds?.Distinct().ToList() ?? new List<string>();
            if (ids.Count == 0)
            {
                return new List<string>();
            }
            var query = repo.GetQueryableByQuery<shipping_container_detail>(n => ids.Contains(n.PICK_ID), true);
            if (filter != null)
            {
                query = query.Where(filter);
            }
            return query.Select(n => n.PICK_ID).Distinct().ToList();
        }

        public virtual bool HasRegLotAttrs()
        {
            return lotAttrMap != null && lotAttrMap.Count > 0;
        }

        public virtual lot_attribute GetLotAttr(string lotId)
        {
            if (lotId == null)
            {
                return null;
            }
            lotAttrMap ??= new Dictionary<string, lot_attribute>();
            if (!lotAttrMap.TryGetValue(lotId, out var lotAttr))
            {
                lotAttr = repo.Get<lot_attribute>(n => n.LOT == lotId, true);
                if (lotAttr != null)
                {
                    lotAttrMap[lotId] = lotAttr;
                }
            }
            return lotAttr;
        }

        public List<lot_attribute> GetLotAttrs()
        {
            return lotAttrMap?.Values.ToList() ?? new List<lot_attribute>();
        }

        public virtual inv_lot GetInvLot(string lotId)
        {
            if (lotId == null)
            {
                return null;
            }
            invLotMap ??= new Dictionary<string, inv_lot>();
            if (!invLotMap.TryGetValue(lotId, out var invLot))
            {
                invLot = repo.Get<inv_lot>(n => n.LOT == lotId, true);
                if (invLot != null)
                {
                    invLotMap[lotId] = invLot;
                }
            }
            return invLot;
        }

        /// <summary>Whether MaxSeq can be given without asking the caller to count.</summary>
        public virtual bool HasMaxSeq => IsRegistered;

        /// <summary>The highest pick sequence number of the current order (0 without picks).</summary>
        public virtual decimal MaxSeq
        {
            get
            {
                maxSeq ??= GetPicks().Select(n => (decimal?)n.SEQ_NO).Max() ?? 0;
                return maxSeq.Value;
            }
        }

        public virtual void IncreaseMaxSeq()
        {
            maxSeq = MaxSeq + 1;
        }

        /// <summary>
        /// The highest stock-up line id used for an order line; lines without stock-up lines start
        /// from 0.
        /// </summary>
        public decimal GetStockupMaxLineId(decimal lineId)
        {
            if (stockupMaxLineIds == null)
            {
                SetStockupMaxLineIds(new Dictionary<decimal, decimal>());
            }
            if (!stockupMaxLineIds.TryGetValue(lineId, out var maxLineId))
            {
                maxLineId = GetStockupDetails().Where(n => n.ORDER_LINE_ID == lineId).Select(n => (decimal?)n.LINE_ID).Max() ?? 0;
                stockupMaxLineIds[lineId] = maxLineId;
            }
            return maxLineId;
        }

        public virtual void SetStockupMaxLineId(decimal lineId, decimal maxLineId)
        {
            if (stockupMaxLineIds == null)
            {
                SetStockupMaxLineIds(new Dictionary<decimal, decimal>());
            }
            stockupMaxLineIds[lineId] = maxLineId;
        }

        /// <summary>Uses the given map to keep the stock-up line ids (so a cache can share it).</summary>
        protected void SetStockupMaxLineIds(Dictionary<decimal, decimal> maxLineIds)
        {
            stockupMaxLineIds = maxLineIds;
        }

        /// <summary>
        /// The current order as an edit DTO: its receiver's (trade partner) columns, then the header's, copied by name
        /// (the header's win where both have a column).
        /// </summary>
        public virtual ShippingOrderEditDTO BuildOrderDTO()
        {
            var header = GetOrder();
            if (header == null)
                return null;
            var partner = GetParter();
            return CopyByName(header, partner == null ? new ShippingOrderEditDTO() : CopyByName(partner, new ShippingOrderEditDTO()));
        }

        /// <summary>A line of the current order as an edit DTO (its columns copied by name).</summary>
        public ShippingOrderDetailEditDTO BuildOrderDetailDTONew(decimal lineId)
        {
            var detail = GetDetail(lineId);
            return detail == null ? null : CopyByName(detail, new ShippingOrderDetailEditDTO());
        }

        /// <summary>The order line being processed, when a step works line by line.</summary>
        public decimal? LineId { get; set; }

        /// <summary>The header of the current order.</summary>
        public shipping_order Order => GetOrder();

        /// <summary>The lines of the current order (same as GetDetails).</summary>
        public List<shipping_order_detail> GetOrderDetail() => GetDetails();

        /// <summary>The picks of the current order (same as GetPicks).</summary>
        public List<shipping_pick_detail> GetPick() => GetPicks();

        /// <summary>The equipment lines of the current order (same as GetEquipmentDetails).</summary>
        public List<shipping_equipment_detail> GetShippingEquDetails() => GetEquipmentDetails();

        /// <summary>The lines of every filled order, and of the current one.</summary>
        public List<shipping_order_detail> GetAllDetails()
        {
            var all = allDetails?.Values.SelectMany(n => n).ToList() ?? new List<shipping_order_detail>();
            if (details != null)
            {
                all.AddRange(details.Where(n => !all.Contains(n)));
            }
            return all;
        }

        /// <summary>The distinct SKU ids of the current order's lines.</summary>
        public List<string> GetDetailSkus()
        {
            return GetDetails().Select(n => n.SKU_ID).Distinct().ToList();
        }

        /// <summary>Drops the lines read so far, so they are read again on next use.</summary>
        public void RefreshDetails()
        {
            details = null;
            detailLots = null;
            detailUdfs = null;
            if (allDetails != null && OrderId != null)
            {
                allDetails.Remove(OrderId);
            }
        }

        public void AttachStockupDetails(List<shipping_stockup_detail> stockupDetails)
        {
            if (stockupDetails != null)
            {
                allStockups = Merge(allStockups, stockupDetails.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList()));
                if (OrderId != null && allStockups.TryGetValue(OrderId, out var current))
                {
                    stockups = current;
                }
            }
        }

        public void AttachDetailHistorys(List<shipping_detail_history> historyDetails)
        {
            if (historyDetails != null)
            {
                allHistorys = Merge(allHistorys, historyDetails.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList()));
                if (OrderId != null && allHistorys.TryGetValue(OrderId, out var current))
                {
                    historys = current;
                }
            }
        }

        /// <summary>The view lines of the current order.</summary>
        public List<v_shipping_detail_list> GetVDetails()
        {
            return IsRegistered ? repo.GetByQuery<v_shipping_detail_list>(n => n.SHIPPING_ORDER_ID == OrderId, true, true) : new List<v_shipping_detail_list>();
        }

        /// <summary>The shipped serial numbers of the current order.</summary>
        public List<shipping_serial_detail_history> GetShippingSerials()
        {
            return IsRegistered ? repo.GetByQuery<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID == OrderId, true, IsNoTracking) : new List<shipping_serial_detail_history>();
        }

        /// <summary>A line of the current order as an edit DTO.</summary>
        public ShippingOrderDetailEditDTO BuildOrderDetailDTO(decimal lineId) => BuildOrderDetailDTONew(lineId);

        /// <summary>All lines of the current order as edit DTOs.</summary>
        public List<ShippingOrderDetailEditDTO> BuildAllOrderDetailDTO()
        {
            return GetDetails().Select(n => CopyByName(n, new ShippingOrderDetailEditDTO())).ToList();
        }

        private T From<T>(Dictionary<string, T> map) where T : class
        {
            if (map != null && OrderId != null && map.TryGetValue(OrderId, out var value))
            {
                return value;
            }
            // An order that was filled but has no rows of this kind has none in the database
            // either.
            if (map != null && filledIds != null && OrderId != null && filledIds.Contains(OrderId) && typeof(T).IsGenericType)
            {
                return (T)global::System.Activator.CreateInstance(typeof(T));
            }
            return null;
        }

        private static Dictionary<string, T> Merge<T>(Dictionary<string, T> target, Dictionary<string, T> source)
        {
            target ??= new Dictionary<string, T>();
            foreach (var pair in source)
            {
                target[pair.Key] = pair.Value;
            }
            return target;
        }

        private static TTarget CopyByName<TTarget>(object source, TTarget target)
        {
            var sourceProps = source.GetType().GetProperties().Where(p => p.CanRead).ToDictionary(p => p.Name);
            foreach (var prop in typeof(TTarget).GetProperties().Where(p => p.CanWrite))
            {
                if (!sourceProps.TryGetValue(prop.Name, out var sourceProp))
                {
                    continue;
                }
                var value = sourceProp.GetValue(source);
                var targetType = global::System.Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                if (value == null)
                {
                    if (!prop.PropertyType.IsValueType || global::System.Nullable.GetUnderlyingType(prop.PropertyType) != null)
                    {
                        prop.SetValue(target, null);
                    }
                    continue;
                }
                if (targetType.IsInstanceOfType(value))
                {
                    prop.SetValue(target, value);
                }
                else if (targetType == typeof(string))
                {
                    prop.SetValue(target, value.ToString());
                }
                else if (value is global::System.IConvertible && typeof(global::System.IConvertible).IsAssignableFrom(targetType) && !targetType.IsEnum)
                {
                    try
                    {
                        prop.SetValue(target, global::System.Convert.ChangeType(value, targetType, global::System.Globalization.CultureInfo.InvariantCulture));
                    }
                    catch (global::System.FormatException)
                    {
                        // A value that does not read as the DTO's type (text in a number column)
                        // is left at the DTO's default.
                    }
                }
            }
            return target;
        }

        /// <summary>
        /// Keeps, for the given orders, only the pick lines in status <paramref name="status"/>
        /// (ORDER_STATUS_SC): in what Fill loaded, in the current order's picks and in
        /// <paramref name="picks"/> when it is given.
        /// </summary>
        public void FilterPicks(List<string> orderIds, List<shipping_pick_detail> picks, int status)
        {
            if (orderIds == null)
            {
                return;
            }
            picks?.RemoveAll(p => orderIds.Contains(p.SHIPPING_ORDER_ID) && p.ORDER_STATUS_SC != status);
            if (allPicks != null)
            {
                foreach (var id in orderIds.Where(allPicks.ContainsKey).ToList())
                {
                    allPicks[id] = allPicks[id].Where(p => p.ORDER_STATUS_SC == status).ToList();
                }
            }
            if (Picks != null && orderIds.Contains(OrderId))
            {
                Picks = Picks.Where(p => p.ORDER_STATUS_SC == status).ToList();
            }
        }

        /// <summary>The distinct statuses (ORDER_STATUS_SC) of the current order's other lines.</summary>
        public List<int> GetOtherDetailStatus(decimal lineId)
        {
            return GetDetails().Where(n => n.LINE_ID != lineId).Select(n => n.ORDER_STATUS_SC).Distinct().ToList();
        }
    }
}
