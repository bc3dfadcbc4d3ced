/*
 * Caches receipt data for a batch of receipts and serves it one receipt at a time. Fill takes
 * preloaded header and related rows for many receipts, grouping multi-row tables by RECEIPT_ID.
 * Register then picks one receipt's rows and hands them to the inherited SetData, after which the
 * inherited getters and the overrides here work on that receipt's OrderId. Single-row getters fall
 * back to the unit-of-work wrapper when the preloaded data has no row, and after
 * EnableUnitWorkCache the detail and lot getters also merge rows held by that wrapper. Built
 * header DTOs and distinct SKU lists are kept per receipt id across registrations, and Fill must
 * run before Register for the batch data to be used.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WMS7.Receipt;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Essential.Operation.EF;
using WmsAutoMapper;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkEF.Essential.Operation.EF.Extension;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheReceiptRelatedData : ReceiptRelatedData, IUnitWorkCache
    {
        /// <summary>
        /// Batch lists from Fill for tables with one row per receipt; Register finds a receipt's
        /// row with a linear FirstOrDefault on RECEIPT_ID, and a null list yields a null row.
        /// </summary>
        private List<Model.Models.receipt> orders;
        private List<Model.Models.receipt_trade_partner> partners;
        private List<Model.Models.receipt_transport> transports;
        private List<Model.Models.receipt_udf> udfs;
        private List<Model.Models.receipt_process> orderProcess;
        /// <summary>
        /// Process list rows from Fill, grouped by RECEIPT_ID so Register can take one receipt's
        /// rows by key.
        /// </summary>
        private Dictionary<string, List<Model.Models.receipt_process_list>> allOrderProcess;
        private List<Model.Models.receipt_arrival> arrivals;

        private Dictionary<string, List<Model.Models.receipt_detail>> allDetails;
        /// <summary>
        /// Header DTOs built by BuildDTO, keyed by receipt id; an entry is only ever added, so
        /// later changes to the entities do not reach an already cached DTO.
        /// </summary>
        private Dictionary<string, ReceiptEditDTO> orderDtos;
        private Dictionary<string, List<Model.Models.receipt_detail_history>> allHistorys;
        /// <summary>
        /// Distinct SKU ids per receipt, filled by GetSkuIds and read back by Register;
        /// detailSkuIds holds the list for the currently registered receipt.
        /// </summary>
        private Dictionary<string, List<string>> allDetailSkuIds;
        private List<string> detailSkuIds;
        /// <summary>
        /// Supplies the tracking mode and the fallback rows; must not be null, since IsNoTracking
        /// and the getter fallbacks dereference it.
        /// </summary>
        private UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap;
        /// <summary>
        /// Created on first access, so callers never get null.
        /// </summary>
        private Dictionary<string, List<string>> AllDetailSkuIds
        {
            get
            {
                if (allDetailSkuIds == null)
                {
                    allDetailSkuIds = new Dictionary<string, List<string>>();
                }
                return allDetailSkuIds;
            }
        }

        public override bool IsNoTracking
        {
            get
            {
                // While the wrapper uses its new tracking mode the getter reports no-tracking
                // whatever was stored; the setter still writes the base value, which only shows
                // once that mode is off.
                if (unitOfWorkWrap.IsUsingNewTracking)
                {
                    return true;
                }
                else
                {
                    return base.IsNoTracking;
                }
            }

            set => base.IsNoTracking = value;
        }

        /// <summary>
        /// Set only by EnableUnitWorkCache; nothing in this class sets it back to false.
        /// </summary>
        public bool IsUsingUnitWorkCache { get; private set; }

        public CacheReceiptRelatedData(CrudRepositoryBase repo, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap) : base(repo)
        {
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        /// <summary>
        /// Only the base state is reset; the batch from Fill, orderDtos, the per-receipt SKU lists
        /// and IsUsingUnitWorkCache are kept.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
        }

        public override List<Model.Models.receipt_detail> GetDetails(ICollection<decimal> lineIds)
        {
            // Loaded details are filtered in memory by line id; an id with no matching line is
            // simply absent from the result.
            if (details != null)
            {
                var lines = details.Where(n=> lineIds.Contains(n.LINE_ID)).ToList();
                return lines;
            }

            // No details loaded yet: query only the requested lines of the current receipt,
            // narrowed by the current skuId and detailFilter, then pass the rows through
            // FilterDetail.
            if (IsRegistered)
            {
                var query = repo.GetQueryableByQuery<Model.Models.receipt_detail>(n => n.RECEIPT_ID == OrderId && lineIds.Contains(n.LINE_ID), false);
                if (!string.IsNullOrEmpty(skuId))
                {
                    query = query.Where(n => n.SKU_ID == skuId);
                }
                if (detailFilter != null)
                {
                    query = query.Where(detailFilter);
                }
                // The result covers only the requested lines, so it is returned without being cached
                // in details.
                return FilterDetail(query.ToList());
            }

            // Reached only when details is null and no receipt is registered, so the result is
            // null.
            return details;

        }

        /// <summary>
        /// Same order as the GetDetails overload: in-memory filter, then a query for the registered
        /// receipt, else null; unlike it, no SKU or detail filter is applied to the query.
        /// </summary>
        public override List<Model.Models.receipt_detail_lot> GetDetailLots(ICollection<decimal> lineIds)
        {
            if (detailLots != null)
            {
                var lines = detailLots.Where(n => lineIds.Contains(n.LINE_ID)).ToList();
                return lines;
            }

            if (IsRegistered)
            {
                return repo.GetByQuery<Model.Models.receipt_detail_lot>(n => n.RECEIPT_ID == OrderId && lineIds.Contains(n.LINE_ID), true, false);
            }

            return detailLots;


        }

        /// <summary>
        /// Passes everything to base.Fill and keeps the batch here as well; each call replaces the
        /// previous batch, and a null argument leaves that table without rows for every receipt.
        /// </summary>
        public override void Fill(List<string> receiptIds,
          List<Model.Models.receipt> receipts = null,
          List<Model.Models.receipt_arrival> arrivals = null,
          List<Model.Models.receipt_trade_partner> partners = null,
          List<Model.Models.receipt_transport> transports = null,
          List<Model.Models.receipt_udf> udfs = null,
          List<Model.Models.receipt_process> orderProcess = null,
          List<Model.Models.receipt_process_list> allOrderProcess = null,
          List<Model.Models.receipt_detail> details = null,
          List<Model.Models.receipt_detail_history> historys = null)
        {
            base.Fill(receiptIds, receipts, arrivals, partners, transports, udfs, orderProcess, allOrderProcess, details, historys);
            this.orders = receipts;
            this.arrivals = arrivals;
            this.partners = partners;
            this.transports = transports;
            this.udfs = udfs;
            this.orderProcess = orderProcess;
            // Example: process rows for receipts A, A and B become {A: 2 rows, B: 1 row}; Register
            // then takes A's list by key.
            this.allOrderProcess = allOrderProcess == null ? null : allOrderProcess.GroupBy(n => n.RECEIPT_ID).ToDictionary(n => n.Key, n => n.ToList());
            this.allDetails = details == null ? null : details.GroupBy(n => n.RECEIPT_ID).ToDictionary(n => n.Key, n => n.ToList());
            this.allHistorys = historys == null ? null : historys.GroupBy(n => n.RECEIPT_ID).ToDictionary(n => n.Key, n => n.ToList());
        }

        /// <summary>
        /// Loads QC headers, details and histories for the ids in pages of up to 1000 ids,
        /// appending to the lists passed in; a null list skips that table, an empty id list returns
        /// before any query, and the IsNoTracking parameter, not the property, goes to each query.
        /// The results are not stored on this object.
        /// </summary>
        public void QcFill(List<string> qcIds,
          bool IsNoTracking,
          List<Model.Models.qc> qcDatas = null,
          List<Model.Models.qc_detail> qcDetails = null,
          List<Model.Models.qc_detail_history> qcDetailHistorys = null)
        {
            if (qcIds.Count == 0) return;

            var count = qcIds.Count;
            var maxCount = 1000;
            // Ceiling division: 2500 ids give 2 full pages plus 1, so the pages hold 1000, 1000
            // and 500 ids.
            var pageCount = count / maxCount;
            if (count % maxCount != 0)
            {
                pageCount++;
            }

            for (int i = 1; i <= pageCount; i++)
            {
                // Page i starts at id (i-1)*1000, so each query's Contains covers at most 1000
                // values.
                var ids = qcIds.Skip((i - 1) * maxCount).Take(maxCount).ToArray();
                if (qcDatas != null)
                {
                    qcDatas.AddRange(repo.GetByQuery<Model.Models.qc>(n => ids.Contains(n.QC_ID), true, IsNoTracking));
                }
                if (qcDetails != null)
                {
                    qcDetails.AddRange(repo.GetByQuery<Model.Models.qc_detail>(n => ids.Contains(n.QC_ID), true, IsNoTracking));
                }
                if (qcDetailHistorys != null)
                {
                    qcDetailHistorys.AddRange(repo.GetByQuery<Model.Models.qc_detail_history>(n => ids.Contains(n.QC_ID), true, IsNoTracking));
                }
            }
        }

        /// <summary>
        /// Clears the SKU restriction, so the detail queries and unit-of-work merges in this class
        /// no longer filter by SKU.
        /// </summary>
        public void ResetSku()
        {
            skuId = null;
        }

        /// <summary>
        /// 单据注册
        /// </summary>
        /// <param name="receiptId"></param>
        public override void Register(string receiptId, Expression<Func<Model.Models.receipt_detail, bool>> detailFilter = null, Expression<Func<Model.Models.receipt_detail_lpn, bool>> lpnDetailFilter = null, Expression<Func<Model.Models.receipt_serial_detail, bool>> serialDetailFilter = null)
        {
            // Registering the same non-empty id again keeps the current data and filters, and that
            // call's filter arguments are ignored; a null or empty id always registers anew.
            if (!string.IsNullOrEmpty(receiptId) && OrderId == receiptId) return;

            // The base registration gets only the id; the filters are stored after SetData.
            base.Register(receiptId);
            var order = orders?.FirstOrDefault(n => n.RECEIPT_ID == receiptId);
            var receiptArrival = arrivals?.FirstOrDefault(n => n.RECEIPT_ID == receiptId);

            var transpost = transports?.FirstOrDefault(n => n.RECEIPT_ID == receiptId);
            var partner = partners?.FirstOrDefault(n => n.RECEIPT_ID == receiptId);
            var udf = udfs?.FirstOrDefault(n => n.RECEIPT_ID == receiptId);
            var orderProcess = this.orderProcess?.FirstOrDefault(n => n.RECEIPT_ID == receiptId);

            // Multi-row tables come from the grouped dictionaries; a receipt absent from the batch
            // gets null rather than an empty list.
            var allOrderProcesses = allOrderProcess != null && allOrderProcess.ContainsKey(receiptId) ? allOrderProcess[receiptId] : null;

            var orderDetails = allDetails != null && allDetails.ContainsKey(receiptId) ? allDetails[receiptId] : null;
            var historys = allHistorys != null && allHistorys.ContainsKey(receiptId) ? allHistorys[receiptId] : null;

            SetData(order, receiptArrival, transpost, partner, udf, orderProcess, allOrderProcesses, orderDetails, historys);

            this.detailFilter = detailFilter;
            this.lpnDetailFilter = lpnDetailFilter;
            this.serialDetailFilter = serialDetailFilter;

            // The previous receipt's SKU list is dropped and replaced by this receipt's cached
            // list if GetSkuIds built one earlier.
            detailSkuIds = null;
            if (!string.IsNullOrEmpty(receiptId) && AllDetailSkuIds.ContainsKey(receiptId))
            {
                detailSkuIds = AllDetailSkuIds[receiptId];
            }
        }


        /// <summary>
        /// Builds the header DTO for the current receipt once and returns the same instance on
        /// later calls for that id; returns null when no receipt is registered.
        /// </summary>
        public ReceiptEditDTO BuildDTO()
        {
            if (IsRegistered)
            {
                if (orderDtos == null)
                {
                    orderDtos = new Dictionary<string, ReceiptEditDTO>();
                }
                if (!orderDtos.ContainsKey(OrderId))
                {
                    var order = GetOrder();
                    // A missing header returns null without caching anything, so a later call
                    // tries again.
                    if (order == null) return null;

                    var dto = new ReceiptEditDTO();


                    // The header is mapped first, then the transport, partner and udf rows onto
                    // the same instance, each obtained through the overrides below that fall back
                    // to the unit-of-work wrapper.
                    WmsAutoMapper.Mapper.Map(order, dto);

                    WmsAutoMapper.Mapper.Map(GetTransports(), dto);
                    WmsAutoMapper.Mapper.Map(GetPartner(), dto);
                    WmsAutoMapper.Mapper.Map(GetUdf(), dto);

                    orderDtos.Add(OrderId, dto);
                }
                return orderDtos[OrderId];

            }

            return null;
        }

        /// <summary>
        /// Reads the current receipt's header, process rows and lines again from the database, so
        /// the cached (tracked) rows carry the stored values.
        /// </summary>
        public void Reload()
        {
            if (!IsRegistered)
            {
                return;
            }
            var order = GetOrder();
            if (order != null)
            {
                repo.Reload(order);
            }
            var orderProcess = GetOrderProcess();
            if (orderProcess != null)
            {
                repo.Reload(orderProcess);
            }
            // GetDetails is the override below, so when the unit-of-work cache is on, merged rows
            // are reloaded too.
            foreach (var process in GetAllProcess())
            {
                repo.Reload(process);
            }
            foreach (var detail in GetDetails())
            {
                repo.Reload(detail);
            }
        }

        /// <summary>
        /// Builds a new detail DTO for the current LineId on each call, with no caching; the line,
        /// its udf row and its lot row are mapped onto one instance in that order, and null is
        /// returned when unregistered or no line is selected.
        /// </summary>
        public ReceiptDetailEditDTO BuilDetaildDTO()
        {
            if (IsRegistered)
            {
                if (LineId != null)
                {
                    var data = WmsAutoMapper.Mapper.Map<Model.Models.receipt_detail, ReceiptDetailEditDTO>(GetDetail(), new ReceiptDetailEditDTO());
                    WmsAutoMapper.Mapper.Map(GetDetailUdf(LineId.Value), data);
                    WmsAutoMapper.Mapper.Map(GetDetailLot(LineId.Value), data);
                    return data;
                }

            }

            return null;
        }

        public override Model.Models.receipt_transport GetTransports()
        {
            var data = base.GetTransports();
            // No preloaded transport row: look it up through the unit-of-work wrapper by OrderId;
            // the partner, udf and arrival getters below follow the same fallback.
            if (data==null)
            {
                data = unitOfWorkWrap.Get<Model.Models.receipt_transport>(r => r.RECEIPT_ID == OrderId);
            }
            return data;
        }
        public override Model.Models.receipt_trade_partner GetPartner()
        {
            var data= base.GetPartner();
            if (data == null)
            {
                data = unitOfWorkWrap.Get<Model.Models.receipt_trade_partner>(r => r.RECEIPT_ID == OrderId);
            }
            return data;
        }
        public override Model.Models.receipt_udf GetUdf()
        {
            var data = base.GetUdf();
            if (data == null)
            {
                data = unitOfWorkWrap.Get<Model.Models.receipt_udf>(r => r.RECEIPT_ID == OrderId);
            }
            return data;
        }
        public override Model.Models.receipt_arrival GetReceiptArrival()
        {
            var data = base.GetReceiptArrival();
            if (data == null)
            {
                data = unitOfWorkWrap.Get<Model.Models.receipt_arrival>(r => r.RECEIPT_ID == OrderId);
            }
            return data;
        }

        /// <summary>
        /// Turns on the merging of unit-of-work rows in GetDetails and GetDetailLots; it stays on
        /// for the life of this object.
        /// </summary>
        public void EnableUnitWorkCache()
        {
            IsUsingUnitWorkCache = true;
        }

        public override List<Model.Models.receipt_detail> GetDetails()
        {
            var ls = base.GetDetails();
            // Merging runs only when enabled and details are already loaded; rows for the current
            // receipt, and for skuId if set, are fetched through the unit-of-work wrapper.
            if (IsUsingUnitWorkCache && details != null)
            {
                var ds = unitOfWorkWrap.GetByQuery<Model.Models.receipt_detail>(n => n.RECEIPT_ID == OrderId);
                if (!string.IsNullOrEmpty(skuId))
                {
                    ds = ds.Where(n => n.SKU_ID == skuId).ToList();
                }
                var list = ds.ToList();

                if (list.Count > 0)
                {
                    // Only the first fetched row is checked: if it is already in details, nothing
                    // is added, so repeated calls do not duplicate rows.
                    if (!details.Contains(list.First()))
                    {
                        details.AddRange(list);
                        // When the base getter returned a list other than details, the rows are
                        // added to it too so this call's result includes them.
                        if (details != ls)
                        {
                            ls.AddRange(list);
                        }
                    }
                }
            }


            return ls;
        }


        /// <summary>
        /// Same merge as GetDetails, applied to lot rows and detailLots.
        /// </summary>
        public override List<Model.Models.receipt_detail_lot> GetDetailLots()
        {
            var ls = base.GetDetailLots();
            if (IsUsingUnitWorkCache && detailLots != null)
            {
                var ds = unitOfWorkWrap.GetByQuery<Model.Models.receipt_detail_lot>(n => n.RECEIPT_ID == OrderId);
                if (!string.IsNullOrEmpty(skuId))
                {
                    ds = ds.Where(n => n.SKU_ID == skuId).ToList();
                }
                var list = ds.ToList();

                if (list.Count > 0)
                {
                    if (!detailLots.Contains(list.First()))
                    {
                        detailLots.AddRange(list);
                        if (detailLots != ls)
                        {
                            ls.AddRange(list);
                        }
                    }
                }
            }
            return ls;
        }

        /// <summary>
        /// Returns the distinct SKU ids of the current receipt, cached per receipt id.
        /// </summary>
        public List<string> GetSkuIds()
        {
            if (detailSkuIds != null)
            {
                return detailSkuIds;
            }
            if (IsRegistered)
            {
                if (details!=null)
                {
                    // Distinct SKUs from the loaded details are kept only when their count equals
                    // the header's SKU_COUNT; e.g. 1 distinct SKU against SKU_COUNT 4 discards the
                    // list, and all detail rows of the receipt are queried instead, without the
                    // skuId filter.
                    detailSkuIds = details.Select(n => n.SKU_ID).Distinct().ToList();
                    if (detailSkuIds.Count != GetOrder().SKU_COUNT)
                    {
                        detailSkuIds = null;
                    }
                }
                if (detailSkuIds==null)
                {
                    detailSkuIds = repo.GetQueryableByQuery<Model.Models.receipt_detail>(n => n.RECEIPT_ID == OrderId, false).Select(n => n.SKU_ID).Distinct().ToList();
                }
                // Only the first list per receipt is stored; Register restores it on later
                // registrations of that id.
                if (!AllDetailSkuIds.ContainsKey(OrderId))
                {
                    AllDetailSkuIds.Add(OrderId, detailSkuIds);
                }


            }
            // With no receipt registered and no list cached, nothing is computed and null is
            // returned.
            return detailSkuIds;
        }
    }
}
