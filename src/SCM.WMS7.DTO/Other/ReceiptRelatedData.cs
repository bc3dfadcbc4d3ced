using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.DTO.Other
{
    /// <summary>
    /// The data of the receipt being processed, read once and shared by the inbound processors.
    /// Fill reads the data of many receipts into the lists the caller passes; Register picks the
    /// current receipt (and RegisterDetail its current line); SetData hands in data the caller
    /// already has. Whatever is neither filled nor set is read from the database on first use and
    /// kept until another receipt is registered or Reset is called.
    /// </summary>
    public class ReceiptRelatedData
    {
        protected readonly CrudRepositoryBase repo;

        public ReceiptRelatedData()
        {
        }

        public ReceiptRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public virtual bool IsNoTracking { get; set; }

        /// <summary>The registered (current) receipt.</summary>
        public string OrderId { get; set; }

        /// <summary>The registered (current) receipt line.</summary>
        public decimal? LineId { get; set; }

        public bool IsRegistered => !string.IsNullOrEmpty(OrderId);

        /// <summary>The putaway quantity the current step works with.</summary>
        public decimal PutawayQty { get; private set; }

        private receipt order;
        private receipt_arrival arrival;
        private receipt_transport transport;
        private receipt_trade_partner partner;
        private receipt_udf udf;
        private receipt_process orderProcess;
        private List<receipt_process_list> process;
        protected List<receipt_detail> details;
        protected List<receipt_detail_lot> detailLots;
        private List<receipt_detail_udf> detailUdfs;
        private List<receipt_detail_history> historys;
        private List<receipt_detail_lpn> detailLpns;
        private List<receipt_serial_detail> serialDetails;
        private bool arrivalLoaded;
        private bool transportLoaded;
        private bool partnerLoaded;
        private bool udfLoaded;

        private List<putaway_detail> putawayDetails;
        private List<putaway_task_detail> putawayTaskDetails;
        private Expression<global::System.Func<v_receipt_detail_list, bool>> vDetailFilter;
        private global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel vDetailQueryFilter;

        /// <summary>Filters kept by Register for the subclasses; detailFilter narrows the details read.</summary>
        protected Expression<global::System.Func<receipt_detail, bool>> detailFilter;
        protected Expression<global::System.Func<receipt_detail_lpn, bool>> lpnDetailFilter;
        protected Expression<global::System.Func<receipt_serial_detail, bool>> serialDetailFilter;

        /// <summary>The registered SKU (RegisterSku) and the line filter registered with it.</summary>
        protected string skuId;
        protected global::System.Func<receipt_detail, bool> skuDetailFilter;
        public string SkuId { get => skuId; protected set => skuId = value; }

        private CrudRepositoryBase Repo => repo ?? throw new global::System.InvalidOperationException(
            "ReceiptRelatedData was created without a repository, so it cannot read data that was not set.");

        /// <summary>
        /// Makes receiptId the current receipt. Another receipt drops the data of the previous one.
        /// The filters are kept for the subclasses that narrow what they read.
        /// </summary>
        public virtual void Register(string receiptId, Expression<global::System.Func<receipt_detail, bool>> detailFilter = null,
            Expression<global::System.Func<receipt_detail_lpn, bool>> lpnDetailFilter = null,
            Expression<global::System.Func<receipt_serial_detail, bool>> serialDetailFilter = null)
        {
            if (receiptId == OrderId)
            {
                return;
            }
            Reset();
            OrderId = receiptId;
            this.detailFilter = detailFilter;
            this.lpnDetailFilter = lpnDetailFilter;
            this.serialDetailFilter = serialDetailFilter;
        }

        /// <summary>
        /// Makes skuId the current SKU (none: no SKU); the filter, when given, narrows the receipt lines that
        /// count for it (GetDetails then returns the SKU's lines that pass it).
        /// </summary>
        public void RegisterSku(string skuId = null, global::System.Func<receipt_detail, bool> filter = null)
        {
            SkuId = skuId;
            skuDetailFilter = filter;
            if (filter != null)
            {
                details = GetDetails().Where(n => n.SKU_ID == skuId).Where(filter).ToList();
            }
        }

        /// <summary>Drops the lines read so far, so they are read again on next use.</summary>
        public void ResetDetails()
        {
            details = null;
            detailLots = null;
            detailUdfs = null;
        }

        /// <summary>Adds lines (new or changed) to the lines of the current receipt.</summary>
        public void AttachDetails(List<receipt_detail> newDetails)
        {
            if (newDetails == null)
            {
                return;
            }
            var current = GetDetails();
            foreach (var detail in newDetails)
            {
                if (!current.Contains(detail))
                {
                    current.RemoveAll(n => n.RECEIPT_ID == detail.RECEIPT_ID && n.LINE_ID == detail.LINE_ID);
                    current.Add(detail);
                }
            }
        }

        /// <summary>Hands in the lines of the current receipt with their lots and UDFs.</summary>
        public void SetDetail(List<receipt_detail> details, List<receipt_detail_lot> detailLots = null, List<receipt_detail_udf> detailUdfs = null)
        {
            if (details != null) this.details = details;
            if (detailLots != null) this.detailLots = detailLots;
            if (detailUdfs != null) this.detailUdfs = detailUdfs;
        }

        public void SetLpnDetail(List<receipt_detail_lpn> detailLpns)
        {
            this.detailLpns = detailLpns;
        }

        /// <summary>The highest line id of the current receipt (0 without lines).</summary>
        public decimal GetDetailMaxLineId()
        {
            return GetDetails().Select(n => (decimal?)n.LINE_ID).Max() ?? 0;
        }

        public void SetPutawayDetail(List<putaway_detail> putawayDetails)
        {
            this.putawayDetails = putawayDetails;
        }

        /// <summary>The putaway lines of the current receipt with the given line ids.</summary>
        public List<putaway_detail> GetPutawayDetails(ICollection<decimal> lineIds = null)
        {
            if (putawayDetails == null)
            {
                putawayDetails = IsRegistered ? Repo.GetByQuery<putaway_detail>(n => n.RECEIPT_ID == OrderId, true, IsNoTracking) : new List<putaway_detail>();
            }
            return lineIds == null ? putawayDetails : putawayDetails.Where(n => lineIds.Any(l => l == n.LINE_ID)).ToList();
        }

        public void SetPutawayTaskDetail(List<putaway_task_detail> putawayTaskDetails)
        {
            this.putawayTaskDetails = putawayTaskDetails;
        }

        private List<putaway_task_detail> AllPutawayTaskDetails()
        {
            if (putawayTaskDetails == null)
            {
                putawayTaskDetails = IsRegistered ? Repo.GetByQuery<putaway_task_detail>(n => n.RECEIPT_ID == OrderId, true, IsNoTracking) : new List<putaway_task_detail>();
            }
            return putawayTaskDetails;
        }

        /// <summary>The putaway task lines of the current receipt on the given putaway lines (PT_LINE_ID, as the callers select them).</summary>
        public List<putaway_task_detail> GetPutawayTaskDetails(ICollection<decimal> lineIds)
        {
            return lineIds == null ? AllPutawayTaskDetails() : AllPutawayTaskDetails().Where(n => lineIds.Any(l => l == n.PT_LINE_ID)).ToList();
        }

        /// <summary>The putaway task lines of the current receipt that meet the query conditions.</summary>
        public List<putaway_task_detail> GetPutawayTaskDetails(global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel filter)
        {
            if (filter == null)
            {
                return AllPutawayTaskDetails();
            }
            return global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(AllPutawayTaskDetails().AsQueryable(), filter).ToList();
        }

        /// <summary>All putaway task lines of the current receipt.</summary>
        public List<putaway_task_detail> GetPutawayTaskDetails()
        {
            return AllPutawayTaskDetails();
        }

        /// <summary>The putaway task lines of the current receipt that pass the filter.</summary>
        public List<putaway_task_detail> GetPutawayTaskDetails(global::System.Func<putaway_task_detail, bool> filter)
        {
            return filter == null ? AllPutawayTaskDetails() : AllPutawayTaskDetails().Where(filter).ToList();
        }

        public void SetVDetailFilter(Expression<global::System.Func<v_receipt_detail_list, bool>> filter)
        {
            vDetailFilter = filter;
        }

        /// <summary>Sets the view-line filter as a dynamic query model (applied by GetVDetails).</summary>
        public void SetVDetailFilter(global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel filter)
        {
            vDetailQueryFilter = filter;
        }

        /// <summary>The view lines of the current receipt that meet the query conditions (and the filters set before).</summary>
        public List<v_receipt_detail_list> GetVDetails(global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel filter)
        {
            var rows = GetVDetails().AsQueryable();
            if (filter != null)
            {
                rows = global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(rows, filter);
            }
            return rows.ToList();
        }

        /// <summary>The view lines of the current receipt that pass the filter (and the filter set before).</summary>
        public List<v_receipt_detail_list> GetVDetails(Expression<global::System.Func<v_receipt_detail_list, bool>> filter = null)
        {
            if (!IsRegistered)
            {
                return new List<v_receipt_detail_list>();
            }
            var query = Repo.GetQueryableByQuery<v_receipt_detail_list>(n => n.RECEIPT_ID == OrderId, true);
            if (vDetailFilter != null)
            {
                query = query.Where(vDetailFilter);
            }
            if (vDetailQueryFilter != null)
            {
                query = global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(query, vDetailQueryFilter);
            }
            if (filter != null)
            {
                query = query.Where(filter);
            }
            return query.ToList();
        }

        /// <summary>The serial history lines of the current receipt that pass the filter.</summary>
        public List<receipt_serial_detail_history> GetRSDHs(Expression<global::System.Func<receipt_serial_detail_history, bool>> filter = null)
        {
            if (!IsRegistered)
            {
                return new List<receipt_serial_detail_history>();
            }
            var query = Repo.GetQueryableByQuery<receipt_serial_detail_history>(n => n.RECEIPT_ID == OrderId, IsNoTracking);
            if (filter != null)
            {
                query = query.Where(filter);
            }
            return query.ToList();
        }

        /// <summary>Makes lineId the current line of the current receipt (null: no current line).</summary>
        public void RegisterDetail(decimal? lineId)
        {
            LineId = lineId;
        }

        public virtual void Reset()
        {
            order = null;
            arrival = null;
            transport = null;
            partner = null;
            udf = null;
            orderProcess = null;
            process = null;
            details = null;
            detailLots = null;
            detailUdfs = null;
            historys = null;
            detailLpns = null;
            serialDetails = null;
            arrivalLoaded = transportLoaded = partnerLoaded = udfLoaded = false;
            LineId = null;
            PutawayQty = 0;
            putawayDetails = null;
            putawayTaskDetails = null;
            SkuId = null;
            skuDetailFilter = null;
            qcOrder = null;
            qcDetails = null;
            qcDetailHistorys = null;
            receiptSigns = null;
        }

        /// <summary>
        /// Reads the data of the given receipts: each list that is passed (not null) gets the rows
        /// of those receipts added.
        /// </summary>
        public virtual void Fill(List<string> receiptIds, List<receipt> receipts = null, List<receipt_arrival> arrivals = null,
            List<receipt_trade_partner> partners = null, List<receipt_transport> transports = null, List<receipt_udf> udfs = null,
            List<receipt_process> orderProcess = null, List<receipt_process_list> allOrderProcess = null,
            List<receipt_detail> details = null, List<receipt_detail_history> historys = null)
        {
            var ids = receiptIds?.Distinct().ToList() ?? new List<string>();
            if (ids.Count == 0)
            {
                return;
            }
            receipts?.AddRange(Repo.GetByQuery<receipt>(n => ids.Contains(n.RECEIPT_ID), true, IsNoTracking));
            arrivals?.AddRange(Repo.GetByQuery<receipt_arrival>(n => ids.Contains(n.RECEIPT_ID), true, IsNoTracking));
            partners?.AddRange(Repo.GetByQuery<receipt_trade_partner>(n => ids.Contains(n.RECEIPT_ID), true, IsNoTracking));
            transports?.AddRange(Repo.GetByQuery<receipt_transport>(n => ids.Contains(n.RECEIPT_ID), true, IsNoTracking));
            udfs?.AddRange(Repo.GetByQuery<receipt_udf>(n => ids.Contains(n.RECEIPT_ID), true, IsNoTracking));
            orderProcess?.AddRange(Repo.GetByQuery<receipt_process>(n => ids.Contains(n.RECEIPT_ID), true, IsNoTracking));
            allOrderProcess?.AddRange(Repo.GetByQuery<receipt_process_list>(n => ids.Contains(n.RECEIPT_ID), true, IsNoTracking));
            details?.AddRange(Repo.GetByQuery<receipt_detail>(n => ids.Contains(n.RECEIPT_ID), true, IsNoTracking));
            historys?.AddRange(Repo.GetByQuery<receipt_detail_history>(n => ids.Contains(n.RECEIPT_ID), true, IsNoTracking));
        }

        /// <summary>Hands in data of the current receipt; null leaves that part to be read on first use.</summary>
        public void SetData(receipt order = null, receipt_arrival arrival = null, receipt_transport transport = null,
            receipt_trade_partner partner = null, receipt_udf udf = null, receipt_process orderProcess = null,
            List<receipt_process_list> process = null, List<receipt_detail> details = null, List<receipt_detail_history> historys = null)
        {
            if (order != null)
            {
                if (!IsRegistered)
                {
                    OrderId = order.RECEIPT_ID;
                }
                this.order = order;
            }
            if (arrival != null) { this.arrival = arrival; arrivalLoaded = true; }
            if (transport != null) { this.transport = transport; transportLoaded = true; }
            if (partner != null) { this.partner = partner; partnerLoaded = true; }
            if (udf != null) { this.udf = udf; udfLoaded = true; }
            if (orderProcess != null) this.orderProcess = orderProcess;
            if (process != null) this.process = process;
            if (details != null) this.details = details;
            if (historys != null) this.historys = historys;
        }

        public void SetPutawayQty(decimal putawayQty)
        {
            PutawayQty = putawayQty;
        }

        public void SetSerialDetail(List<receipt_serial_detail> serialDetails)
        {
            this.serialDetails = serialDetails;
        }

        public receipt GetOrder()
        {
            if (order == null && IsRegistered)
            {
                order = Repo.Get<receipt>(n => n.RECEIPT_ID == OrderId, IsNoTracking);
            }
            return order;
        }

        public virtual receipt_arrival GetReceiptArrival()
        {
            if (!arrivalLoaded && IsRegistered)
            {
                arrival = Repo.Get<receipt_arrival>(n => n.RECEIPT_ID == OrderId, IsNoTracking);
                arrivalLoaded = true;
            }
            return arrival;
        }

        public virtual receipt_transport GetTransports()
        {
            if (!transportLoaded && IsRegistered)
            {
                transport = Repo.Get<receipt_transport>(n => n.RECEIPT_ID == OrderId, IsNoTracking);
                transportLoaded = true;
            }
            return transport;
        }

        public virtual receipt_trade_partner GetPartner()
        {
            if (!partnerLoaded && IsRegistered)
            {
                partner = Repo.Get<receipt_trade_partner>(n => n.RECEIPT_ID == OrderId, IsNoTracking);
                partnerLoaded = true;
            }
            return partner;
        }

        public virtual receipt_udf GetUdf()
        {
            if (!udfLoaded && IsRegistered)
            {
                udf = Repo.Get<receipt_udf>(n => n.RECEIPT_ID == OrderId, IsNoTracking);
                udfLoaded = true;
            }
            return udf;
        }

        public receipt_process GetOrderProcess()
        {
            if (orderProcess == null && IsRegistered)
            {
                orderProcess = Repo.Get<receipt_process>(n => n.RECEIPT_ID == OrderId, IsNoTracking);
            }
            return orderProcess;
        }

        public List<receipt_process_list> GetAllProcess()
        {
            if (process == null)
            {
                process = IsRegistered ? Repo.GetByQuery<receipt_process_list>(n => n.RECEIPT_ID == OrderId, true, IsNoTracking) : new List<receipt_process_list>();
            }
            return process;
        }

        /// <summary>The process step of the current receipt for the given step code.</summary>
        public receipt_process_list GetProcess(int step)
        {
            return GetAllProcess().FirstOrDefault(n => n.EXECUTE_RPSTEP_SC == step);
        }

        public virtual List<receipt_detail> GetDetails()
        {
            if (details == null)
            {
                if (!IsRegistered)
                {
                    details = new List<receipt_detail>();
                }
                else
                {
                    var query = Repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == OrderId, IsNoTracking);
                    if (detailFilter != null)
                    {
                        query = query.Where(detailFilter);
                    }
                    details = query.ToList();
                }
            }
            return details;
        }

        /// <summary>The lines that pass the filter registered with the SKU (RegisterSku); all lines when none is.</summary>
        protected List<receipt_detail> FilterDetail(List<receipt_detail> list)
        {
            return skuDetailFilter == null || list == null ? list : list.Where(skuDetailFilter).ToList();
        }

        public virtual List<receipt_detail> GetDetails(ICollection<decimal> lineIds)
        {
            return GetDetails().Where(n => lineIds.Any(l => l == n.LINE_ID)).ToList();
        }

        /// <summary>The registered line of the current receipt.</summary>
        public receipt_detail GetDetail()
        {
            return LineId.HasValue ? GetDetail(LineId.Value) : null;
        }

        public receipt_detail GetDetail(decimal lineId)
        {
            return GetDetails().FirstOrDefault(n => n.LINE_ID == lineId);
        }

        /// <summary>
        /// The distinct statuses of the receipt's lines other than the given ones: of the lines read, and of the
        /// lines a registered filter or SKU left unread, as stored.
        /// </summary>
        public List<int> GetOtherDetailStatus(ICollection<decimal> lineIds)
        {
            var details = GetDetails();
            var readIds = details.Select(n => n.LINE_ID).Concat(lineIds).ToList();
            var unread = IsRegistered ? Repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == OrderId && !readIds.Contains(n.LINE_ID), true).Select(n => n.RECEIPT_STATUS_SC).ToList() : new List<int>();
            return details.Where(n => !lineIds.Any(l => l == n.LINE_ID))
                .Select(n => n.RECEIPT_STATUS_SC).Concat(unread).Distinct().ToList();
        }

        public virtual List<receipt_detail_lot> GetDetailLots()
        {
            if (detailLots == null)
            {
                detailLots = IsRegistered ? Repo.GetByQuery<receipt_detail_lot>(n => n.RECEIPT_ID == OrderId, true, IsNoTracking) : new List<receipt_detail_lot>();
            }
            return detailLots;
        }

        public virtual List<receipt_detail_lot> GetDetailLots(ICollection<decimal> lineIds)
        {
            return GetDetailLots().Where(n => lineIds.Any(l => l == n.LINE_ID)).ToList();
        }

        public receipt_detail_lot GetDetailLot(decimal lineId)
        {
            return GetDetailLots().FirstOrDefault(n => n.LINE_ID == lineId);
        }

        /// <summary>The lot of the registered line; null when no line is registered.</summary>
        public receipt_detail_lot GetDetailLot()
        {
            return LineId.HasValue ? GetDetailLot(LineId.Value) : null;
        }

        public List<receipt_detail_udf> GetDetailUdfs()
        {
            if (detailUdfs == null)
            {
                detailUdfs = IsRegistered ? Repo.GetByQuery<receipt_detail_udf>(n => n.RECEIPT_ID == OrderId, true, IsNoTracking) : new List<receipt_detail_udf>();
            }
            return detailUdfs;
        }

        /// <summary>The user fields of the given lines of the current receipt.</summary>
        public List<receipt_detail_udf> GetDetailUdfs(List<decimal> lineIds)
        {
            return GetDetailUdfs().Where(n => lineIds != null && lineIds.Contains(n.LINE_ID)).ToList();
        }

        public receipt_detail_udf GetDetailUdf(decimal lineId)
        {
            return GetDetailUdfs().FirstOrDefault(n => n.LINE_ID == lineId);
        }

        /// <summary>The user fields of the registered line; null when no line is registered.</summary>
        public receipt_detail_udf GetDetailUdf()
        {
            return LineId.HasValue ? GetDetailUdf(LineId.Value) : null;
        }

        /// <summary>The receiving history lines of the current receipt.</summary>
        public List<receipt_detail_history> GetRDHs()
        {
            if (historys == null)
            {
                historys = IsRegistered ? Repo.GetByQuery<receipt_detail_history>(n => n.RECEIPT_ID == OrderId, true, IsNoTracking) : new List<receipt_detail_history>();
            }
            return historys;
        }

        /// <summary>The receiving history lines with the given GUID.</summary>
        public List<receipt_detail_history> GetRDHs(string guid)
        {
            return GetRDHs().Where(n => n.GUID == guid).ToList();
        }

        /// <summary>The receiving history lines of the current receipt that match the filter.</summary>
        public List<receipt_detail_history> GetRDHs(global::System.Func<receipt_detail_history, bool> filter)
        {
            return filter == null ? GetRDHs() : GetRDHs().Where(filter).ToList();
        }

        /// <summary>The receiving history lines of the current receipt with the given GUIDs.</summary>
        public List<receipt_detail_history> GetRDHs(string[] guids)
        {
            var set = new HashSet<string>(guids ?? new string[0]);
            return GetRDHs().Where(n => n.GUID != null && set.Contains(n.GUID)).ToList();
        }

        /// <summary>The LPN lines (palletizing) of the current receipt.</summary>
        public List<receipt_detail_lpn> GetRDLs()
        {
            if (detailLpns == null)
            {
                detailLpns = IsRegistered ? Repo.GetByQuery<receipt_detail_lpn>(n => n.RECEIPT_ID == OrderId, true, IsNoTracking) : new List<receipt_detail_lpn>();
            }
            return detailLpns;
        }

        /// <summary>The LPN lines of the current receipt whose LINE_ID is one of lineIds.</summary>
        public List<receipt_detail_lpn> GetRDLs(List<string> lineIds)
        {
            return GetRDLs().Where(n => lineIds != null && lineIds.Contains(n.LINE_ID)).ToList();
        }

        /// <summary>The serial lines of the current receipt.</summary>
        public List<receipt_serial_detail> GetRSDs()
        {
            if (serialDetails == null)
            {
                serialDetails = IsRegistered ? Repo.GetByQuery<receipt_serial_detail>(n => n.RECEIPT_ID == OrderId, true, IsNoTracking) : new List<receipt_serial_detail>();
            }
            return serialDetails;
        }

        private qc qcOrder;
        private List<qc_detail> qcDetails;
        private List<qc_detail_history> qcDetailHistorys;
        private List<receipt_sign_detail> receiptSigns;
        private readonly Dictionary<global::SCM.WMS7.DTO.Enum.ReceiptRelationType, List<receipt>> relationOrders = new Dictionary<global::SCM.WMS7.DTO.Enum.ReceiptRelationType, List<receipt>>();

        /// <summary>The received quantity of each line of the current receipt (null counts as 0), by LINE_ID.</summary>
        public Dictionary<decimal, decimal> GetDetailReceivedQtyMap()
        {
            return GetDetails().GroupBy(n => n.LINE_ID).ToDictionary(g => g.Key, g => g.Sum(n => n.RECEIVED_QTY ?? 0));
        }

        /// <summary>Sets the QC order of the current receipt (instead of reading it).</summary>
        public void SetQcData(qc qcData)
        {
            qcOrder = qcData;
        }

        /// <summary>The QC order of the current receipt; null when there is none.</summary>
        public qc GetQc()
        {
            if (qcOrder == null && IsRegistered)
            {
                qcOrder = Repo.Get<qc>(n => n.RECEIPT_ID == OrderId, IsNoTracking);
            }
            return qcOrder;
        }

        public void SetQcDetails(List<qc_detail> details)
        {
            qcDetails = details;
        }

        /// <summary>The QC lines of the current receipt that match <paramref name="filter"/>.</summary>
        public List<qc_detail> GetQcDetail(global::System.Func<qc_detail, bool> filter)
        {
            if (qcDetails == null && IsRegistered)
            {
                qcDetails = Repo.GetByQuery<qc_detail>(n => n.RECEIPT_ID == OrderId, true, IsNoTracking);
            }
            return (qcDetails ?? new List<qc_detail>()).Where(filter ?? (n => true)).ToList();
        }

        public void SetQcDetailHistorys(List<qc_detail_history> historys)
        {
            qcDetailHistorys = historys;
        }

        /// <summary>The QC history rows of the current receipt that match <paramref name="filter"/>.</summary>
        public List<qc_detail_history> GetQcDetailHistory(global::System.Func<qc_detail_history, bool> filter)
        {
            if (qcDetailHistorys == null && IsRegistered)
            {
                qcDetailHistorys = Repo.GetByQuery<qc_detail_history>(n => n.RECEIPT_ID == OrderId, true, IsNoTracking);
            }
            return (qcDetailHistorys ?? new List<qc_detail_history>()).Where(filter ?? (n => true)).ToList();
        }

        /// <summary>The sign rows of a receipt history row (by its GUID), read once per GUID set.</summary>
        public List<receipt_sign_detail> GetReceiptSign(string receiptHistoryGuid)
        {
            if (receiptSigns == null || !receiptSigns.Any(n => n.RECEIPT_HISTORY_GUID == receiptHistoryGuid))
            {
                var rows = Repo.GetByQuery<receipt_sign_detail>(n => n.RECEIPT_HISTORY_GUID == receiptHistoryGuid, true, IsNoTracking);
                receiptSigns = (receiptSigns ?? new List<receipt_sign_detail>()).Where(n => n.RECEIPT_HISTORY_GUID != receiptHistoryGuid).Concat(rows).ToList();
            }
            return receiptSigns.Where(n => n.RECEIPT_HISTORY_GUID == receiptHistoryGuid).ToList();
        }

        /// <summary>Keeps the receipts related to the current one in the given way (null forgets them).</summary>
        public void SetRelationOrders(global::SCM.WMS7.DTO.Enum.ReceiptRelationType type, List<receipt> orders)
        {
            if (orders == null)
            {
                relationOrders.Remove(type);
                return;
            }
            relationOrders[type] = orders;
        }

        /// <summary>The receipts set as related in the given way; null when none were set.</summary>
        public List<receipt> GetRelationOrders(global::SCM.WMS7.DTO.Enum.ReceiptRelationType type)
        {
            return relationOrders.TryGetValue(type, out var orders) ? orders : null;
        }
    }
}
