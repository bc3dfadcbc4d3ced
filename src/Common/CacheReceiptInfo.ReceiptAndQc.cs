/*
 * Caches, per receipt ID, the receipt row and its related rows (process state, process trail, udf,
 * transport, trade partner, arrival, details and detail history). Each part is loaded from a
 * repository on first read and kept until the ID changes or Flush runs. Changing the receipt or QC
 * ID through the setters or Set calls Reset, which drops every per-receipt cache and the QC detail
 * map, but not the receipt map built by Init and Get(string). Load fills most caches eagerly and
 * SetData injects values directly. A separate map caches QC detail rows by line number for the
 * current QC ID.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// One instance is bound to one work context; every loader resolves its repository from that
    /// context again on each query, and all caches live as long as the instance.
    /// </summary>
    public class CacheReceiptInfo
    {
        /// <summary>
        /// 工作上下文
        /// </summary>
        private readonly IWmsWorkContext _unity;
        /// <summary>
        /// 预入库单领域编号(Id)
        /// </summary>
        private string _receiptId;
        /// <summary>
        /// 质检单领域编号(Id)
        /// </summary>
        private string _qcId;

        /// <summary>
        /// 预入库单集合
        /// </summary>
        private Dictionary<string, receipt> _receipts;
        /// <summary>
        /// 质检单集合
        /// </summary>
        private Dictionary<decimal, qc_detail> _qcDetails;
        /// <summary>
        /// 预入库订单
        /// </summary>
        private receipt _receipt;
        /// <summary>
        /// 预入库单操作状态
        /// </summary>
        private receipt_process _process;
        /// <summary>
        /// 预入库状态轨迹
        /// </summary>
        private List<receipt_process_list> _processList;
        /// <summary>
        /// 预入库单配载绑定
        /// </summary>
        private receipt_arrival _receiptArrival;
        /// <summary>
        /// 预入库单自定义字段
        /// </summary>
        private receipt_udf _receiptUdf;
        /// <summary>
        /// 预入库单运输信息
        /// </summary>
        private receipt_transport _receiptTransport;
        /// <summary>
        /// 预入库单三方信息
        /// </summary>
        private receipt_trade_partner _receiptTradePartner;
        /// <summary>
        /// 预入库单明细表
        /// </summary>
        private List<receipt_detail> _receiptDetails;
        /// <summary>
        /// 预入库单明细历史表
        /// </summary>
        private List<receipt_detail_history> _receiptDetailHistorys;
        /// <summary>
        /// 是否加载自定义信息
        /// </summary>
        private bool isUdfCache;
        /// <summary>
        /// 是否加载三方信息
        /// </summary>
        private bool isTradePartnerCache;
        /// <summary>
        /// 是否加载运输信息
        /// </summary>
        private bool isTransportCache;
        /// <summary>
        /// 是否加载配载信息
        /// </summary>
        private bool isArrivalCache;

        /// <summary>
        /// 预入库编号
        /// </summary>
        public string ReceiptID
        {
            set
            {
                _receiptId = value;
                // Resets even when the same ID is assigned again, unlike Set, so this always
                // forces a reload on the next read.
                Reset();
            }
        }
        /// <summary>
        /// 质检编号
        /// </summary>
        public string QcID
        {
            set
            {
                _qcId = value;
                // Reset clears every receipt cache here as well, not only the QC detail map,
                // although only the QC ID changed.
                Reset();
            }
        }

        /// <summary>
        /// 预入库单
        /// </summary>
        public receipt Receipt
        {
            get
            {
                // A null from the repository is not remembered, so every read of a missing receipt
                // queries again.
                if (_receipt == null)
                {
                    _receipt = GetReceipt();
                }
                return _receipt;
            }
            set
            {
                // Assigning null makes the next get reload from the repository.
                _receipt = value;
            }
        }

        /// <summary>
        /// 订单自定义信息
        /// </summary>
        public receipt_udf ReceiptUdf
        {
            get
            {
                // A flag rather than a null check guards the load, so a receipt with no udf row
                // caches null and is not queried again until Reset.
                if (!isUdfCache)
                {
                    _receiptUdf = GetReceiptUdf();
                    isUdfCache = true;
                }
                return _receiptUdf;
            }
            set
            {
                // Assignment leaves isUdfCache alone: if nothing was read since the last reset,
                // the next get replaces the assigned value with the stored row.
                _receiptUdf = value;
            }
        }
        /// <summary>
        /// 预入库单三方信息
        /// </summary>
        public receipt_trade_partner ReceiptTradePartner
        {
            get
            {
                // Flag-guarded like ReceiptUdf, so a null result is cached until Reset.
                if (!isTradePartnerCache)
                {
                    _receiptTradePartner = GetReceiptTradePartner();
                    isTradePartnerCache = true;
                }
                return _receiptTradePartner;
            }
            // Assignment does not set the flag, so an unread cache still reloads over the assigned
            // value.
            set { _receiptTradePartner = value; }
        }

        /// <summary>
        /// 预入库单运输信息
        /// </summary>
        public receipt_transport ReceiptTransport
        {
            get
            {
                if (!isTransportCache)
                {
                    // The flag is set before the query here, the reverse of ReceiptUdf's order; a
                    // null result is cached the same way.
                    isTransportCache = true;
                    _receiptTransport = GetReceiptTransport();

                }
                return _receiptTransport;
            }
            set
            {
                // Assignment does not set isTransportCache, so before the first read the getter
                // still replaces this value.
                _receiptTransport = value;
            }
        }

        /// <summary> /// 预入库单配载绑定 /// </summary>
        public receipt_arrival ReceiptArrival
        {
            get
            {
                if (!isArrivalCache)
                {
                    // Neither Load nor SetData sets isArrivalCache, so after every reset the
                    // arrival row is fetched here on first read.
                    isArrivalCache = true;
                    _receiptArrival = GetReceiptArrival();
                }
                return _receiptArrival;
            }
            set { _receiptArrival = value; }
        }

        /// <summary>
        /// 预入库单操作状态
        /// </summary>
        public receipt_process Process
        {
            get
            {
                // Null results are not cached, so a missing process row is queried on each read.
                if (_process == null)
                {
                    _process = GetReceiptProcess();
                }
                return _process;
            }
            set
            {
                _process = value;
            }
        }
        /// <summary>
        /// 预入库状态轨迹
        /// </summary>
        public List<receipt_process_list> ProcessList
        {
            get
            {
                // Reloads whenever the field is null, including after Reset or an assignment of
                // null.
                if (_processList == null)
                {
                    _processList = GetReceiptProcessList();
                }
                return _processList;
            }
            set
            {
                _processList = value;
            }
        }
        /// <summary>
        /// 预入库单明细
        /// </summary>
        public List<receipt_detail> Details
        {
            get
            {
                // The private setter means callers cannot swap the list, but the returned list is
                // the cached one, so changes to its contents are seen by MaxLineId, GetDetail and
                // GetDetailByExtId.
                if (_receiptDetails == null)
                {
                    _receiptDetails = GetReceiptDetails();
                }
                return _receiptDetails;
            }
            private set
            {
                _receiptDetails = value;
            }
        }
        /// <summary>
        /// 预入库单明细历史
        /// </summary>
        public List<receipt_detail_history> ReceiptDetailHistorys
        {
            get
            {
                if (_receiptDetailHistorys == null)
                {
                    // Cached until Reset; rows come sorted by RECEIPT_LINE_ID.
                    _receiptDetailHistorys = GetReceiptDetailHistorys();
                }
                return _receiptDetailHistorys;
            }
            private set
            {
                _receiptDetailHistorys = value;
            }
        }
        /// <summary>
        /// 最大明细行数
        /// </summary>
        public decimal MaxLineId
        {
            get
            {
                if (Details.Count > 0)
                {
                    return Details.Last().LINE_ID;
                }
                return 0;
            }
        }

        /// <summary>
        /// 构造器
        /// </summary>
        /// <param name="unity">工作上下文</param>
        public CacheReceiptInfo(IWmsWorkContext unity)
        {
            _unity = unity;
        }

        /// <summary>
        /// 设置入库单号(一期方法)
        /// </summary>
        public void Set(string receiptId)
        {
            // Only a different ID triggers Reset, so Set("R1") twice loads once. When no ID is
            // held yet, Reset runs even if the new ID is also empty.
            if (string.IsNullOrEmpty(_receiptId) || _receiptId != receiptId)
            {
                _receiptId = receiptId;
                Reset();
            }
        }

        /// <summary>
        /// Drops the cached rows of the current receipt (called after the commit), so the next read loads
        /// the saved state.
        /// </summary>
        public void Flush()
        {
            Reset();
        }

        /// <summary>
        /// 重置数据
        /// </summary>
        private void Reset()
        {
            // These go through the setters, which store null; the lazy getters reload on the next
            // read.
            Receipt = null;
            Process = null;
            ProcessList = null;
            ReceiptUdf = null;
            ReceiptTransport = null;
            ReceiptTradePartner = null;
            // 下面属性没有给外部重置，在此方法内清空
            isUdfCache = false;
            isTransportCache = false;
            isTradePartnerCache = false; 
            isArrivalCache = false;
            _receiptDetails = null;
            _receiptArrival = null;
            _receiptDetailHistorys = null;
            // The receipt map used by Init and Get(string) and both IDs are left unchanged.
            _qcDetails = null;
        }
        /// <summary>
        /// 获取预入库订单
        /// </summary>
        /// <returns></returns>
        private receipt GetReceipt()
        {
            // Queries by whatever _receiptId holds at the time of the call.
            return _unity.Resolve<CrudRepository<receipt>>().GetByID(_receiptId);
        }
        /// <summary>
        /// 获取预入库订单操作状态
        /// </summary>
        /// <returns></returns>
        private receipt_process GetReceiptProcess()
        {
            return _unity.Resolve<CrudRepository<receipt_process>>().GetByID(_receiptId);
        }
        /// <summary>
        /// 获取预入库单状态轨迹
        /// </summary>
        /// <returns></returns>
        private List<receipt_process_list> GetReceiptProcessList()
        {
            // All trail rows of the receipt, in the order the repository returns them; no sort is
            // applied.
            return _unity.Resolve<CrudRepository<receipt_process_list>>().GetByQuery(n => n.RECEIPT_ID == _receiptId);
        }
        /// <summary>
        /// 获取预入库订单自定义信息
        /// </summary>
        /// <returns></returns>
        private receipt_udf GetReceiptUdf()
        {
            return _unity.Resolve<CrudRepository<receipt_udf>>().GetByID(_receiptId);
        }
        /// <summary>
        /// 获取预入库运输信息
        /// </summary>
        /// <returns></returns>
        private receipt_transport GetReceiptTransport()
        {
            return _unity.Resolve<CrudRepository<receipt_transport>>().GetByID(_receiptId);
        }
        /// <summary>
        /// 获取预入库单三方信息
        /// </summary>
        /// <returns></returns>
        private receipt_trade_partner GetReceiptTradePartner()
        {
            return _unity.Resolve<CrudRepository<receipt_trade_partner>>().GetByID(_receiptId);
        }
        /// <summary>
        /// 获取预入库单明细
        /// </summary>
        /// <returns></returns>
        private List<receipt_detail> GetReceiptDetails()
        {
            // Sorted by LINE_ID, which MaxLineId relies on to take the last row as the largest.
            return _unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == _receiptId).OrderBy(n => n.LINE_ID).ToList();
        }
        /// <summary>
        /// 获取预入库订单明细历史
        /// </summary>
        /// <returns></returns>
        private List<receipt_detail_history> GetReceiptDetailHistorys()
        {
            // Sorted by RECEIPT_LINE_ID.
            return _unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<receipt_detail_history>(n => n.RECEIPT_ID == _receiptId).OrderBy(n => n.RECEIPT_LINE_ID).ToList();
        }
        /// <summary>
        /// 获取预入库单配载绑定信息
        /// </summary>
        /// <returns></returns>
        private receipt_arrival GetReceiptArrival()
        {
            // Found by a RECEIPT_ID query through the base repository rather than by key.
            return _unity.Resolve<CrudRepositoryBase>().Get<receipt_arrival>(n => n.RECEIPT_ID == _receiptId);
        }

        /// <summary>
        /// 加载入库单到缓存中
        /// </summary>
        public void Load()
        {
            // Loads six parts at once and sets three flags so those getters skip the query;
            // arrival, details, history and QC rows stay lazy, and receipt, process or trail still
            // reload on read if they came back null.
            _receipt = GetReceipt();
            _process = GetReceiptProcess();
            _processList = GetReceiptProcessList();
            _receiptTransport = GetReceiptTransport();
            _receiptUdf = GetReceiptUdf();
            _receiptTradePartner = GetReceiptTradePartner();
            isUdfCache = true;
            isTransportCache = true;
            isTradePartnerCache = true;
        }

        /// <summary>
        /// 设置缓存数据(主要用于测试，特别注意!)
        /// </summary>
        /// <param name="receipt">预入库单</param>
        /// <param name="process">预入库单状态</param>
        /// <param name="processList">预入库状态轨迹</param>
        /// <param name="transport">预入库运输信息</param>
        /// <param name="partner">预入库三方信息</param>
        /// <param name="udf">预入库自定义信息</param>
        public void SetData(receipt receipt = null,
                            receipt_process process = null,
                            List<receipt_process_list> processList = null,
                            receipt_transport transport = null,
                            receipt_trade_partner partner = null,
                            receipt_udf udf = null)
        {
            // The load flags are set for a non-null transport, partner or udf, so the values given
            // here are kept. A null one, like a null receipt or process, falls back to lazy
            // loading.
            _receipt = receipt;
            _process = process;
            _processList = processList;
            _receiptTransport = transport;
            _receiptUdf = udf;
            _receiptTradePartner = partner;
            isTransportCache = transport != null;
            isUdfCache = udf != null;
            isTradePartnerCache = partner != null;
        }

        /// <summary>
        /// 根据外部编号获取明细信息
        /// </summary>
        /// <param name="extLineId">外部明细行号</param>
        /// <returns>预入库单明细</returns>
        public receipt_detail GetDetailByExtId(decimal? extLineId)
        {
            // Searches the cached Details in memory, loading them first if needed, and returns the
            // first match or null.
            return Details.FirstOrDefault(n => n.EXTERNAL_LINE_ID == extLineId);
        }

        /// <summary>
        /// 获取明细项信息
        /// </summary>
        /// <param name="lineId">行号</param>
        /// <returns>预入库单明细</returns>
        public receipt_detail GetDetail(decimal? lineId)
        {
            // In-memory lookup over Details; null when no line has that number.
            return Details.FirstOrDefault(n => n.LINE_ID == lineId);
        }

        /// <summary>
        /// 初始化预入库单信息
        /// </summary>
        /// <param name="receiptIds"></param>
        public void Init(List<string> receiptIds)
        {
            // An empty list returns at once and keeps any earlier map.
            if (receiptIds.IsEmpty())
            {
                return;
            }
            var crud = _unity.Resolve<CrudRepositoryBase>();
            // Replaces the whole map with one query. IDs with no row are absent, so Get(string)
            // later queries them one at a time.
            _receipts = crud.GetByQuery<receipt>(n => receiptIds.Contains(n.RECEIPT_ID))
                .ToDictionary(n => n.RECEIPT_ID, n => n);
        }

        /// <summary>
        /// 获取预入库单
        /// </summary>
        /// <param name="receiptId">预入库单号</param>
        /// <returns>预入库单</returns>
        public receipt Get(string receiptId)
        {
            // Null or empty IDs return null without a query.
            if (string.IsNullOrEmpty(receiptId))
            {
                return null;
            }
            if (_receipts == null)
            {
                // Created here when Init has not run.
                _receipts = new Dictionary<string, receipt>();
            }
            if (!_receipts.ContainsKey(receiptId))
            {
                var crud = _unity.Resolve<CrudRepositoryBase>();
                // The result is stored even when null, so a missing receipt is queried only once
                // while this map lives.
                _receipts.Add(receiptId, crud.Get<receipt>(n => n.RECEIPT_ID == receiptId));
            }
            return _receipts[receiptId];
        }

        /// <summary>
        /// 初始化质检单明细
        /// </summary>
        /// <param name="qcId">质检编号</param>
        /// <param name="lineIds">行号</param>
        public void InitQcDetail(string qcId, decimal[] lineIds)
        {
            // An empty QC ID leaves both the ID and the map unchanged.
            if (qcId.IsEmpty())
            {
                return;
            }
            // Unlike the QcID setter, this does not call Reset, so the receipt caches are kept.
            _qcId = qcId;
            var query = _unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<qc_detail>(n => n.QC_ID == qcId);
            if (!lineIds.IsEmpty())
            {
                query = query.Where(w => lineIds.Contains(w.LINE_ID));
            }
            // Replaces any earlier map; ToDictionary throws if two rows share a LINE_ID.
            _qcDetails = query.ToList().ToDictionary(n => n.LINE_ID, n => n);
        }
        /// <summary>
        /// 获取质检单型明细
        /// </summary>
        /// <param name="lineId">行号</param>
        /// <returns></returns>
        public qc_detail Get(decimal lineId)
        {
            if (lineId == 0)
            {
                return null;
            }
            if (_qcDetails == null)
            {
                // Created here after Reset or when InitQcDetail has not run.
                _qcDetails = new Dictionary<decimal, qc_detail>();
            }
            if (!_qcDetails.ContainsKey(lineId))
            {
                var crud = _unity.Resolve<CrudRepositoryBase>();
                // Queries with the current _qcId. A null result is stored too, so an absent line
                // is not fetched again until the map is replaced or cleared.
                _qcDetails.Add(lineId, crud.Get<qc_detail>(n => n.QC_ID == _qcId && n.LINE_ID == lineId));
            }
            return _qcDetails[lineId];
        }
    }
}
