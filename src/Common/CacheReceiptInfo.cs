/*
 * Caches one receipt's header, process, process list, arrival, udf, transport, trade-partner,
 * detail and detail-history data. Each part loads lazily through its Get method on first read and
 * is kept until the receipt or QC id changes. Setting ReceiptID or QcID, or calling Set with a
 * different id, runs Reset, which drops the cached values so the next read queries again. Load
 * fetches most parts eagerly, and SetData puts already-loaded objects in place instead of
 * querying. Receipt, process, process list, details and detail history are cached by null check
 * and queried again while they stay null. Udf, transport, trade partner and arrival use flags, so
 * a null result is kept too.
 */
using AutoMapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.Framework.Domain.Services;
using SCM.Contract.Common.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common.Mobile;
using SCM.WMS7.DTO.Data;
using SCM.WMS7.DTO.Mobile.QC;
using SCM.WMS7.DTO.Mobile.SO;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.Report.In;
using SCM.WMS7.DTO.WebWork;
using SCM.WMS7.DTO.WebWork.Receipt;
using SCM.WMS7.DTO.WebWork.Receipt.Param;
using SCM.WMS7.DTO.WebWork.Receipt.Result;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.RKServices;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SCM.WMS7.Service.Common
{
    public partial class CacheReceiptInfo
    {
        private readonly IWmsWorkContext _unity;
        private string _receiptId;
        private string _qcId;
        private Dictionary<string, receipt> _receipts;
        private Dictionary<decimal, qc_detail> _qcDetails;
        private receipt _receipt;
        private receipt_process _process;
        private List<receipt_process_list> _processList;
        private receipt_arrival _receiptArrival;
        private receipt_udf _receiptUdf;
        private receipt_transport _receiptTransport;
        private receipt_trade_partner _receiptTradePartner;
        private List<receipt_detail> _receiptDetails;
        private List<receipt_detail_history> _receiptDetailHistorys;
        /// <summary>
        /// Each flag marks its matching field as already fetched, so a null result is kept rather
        /// than queried again; besides the getters, only Reset, Load and SetData change them.
        /// </summary>
        private bool isUdfCache;
        private bool isTradePartnerCache;
        private bool isTransportCache;
        private bool isArrivalCache;
        public string ReceiptID
        {
            // Assigning always clears the cache, even when the value equals the current id,
            // whereas Set clears only on a change.
            set
            {
                _receiptId = value;
                Reset();
            }
        }
        public string QcID
        {
            // Changing the QC id also clears all cached receipt data, not only the QC details,
            // because it shares Reset with the receipt id.
            set
            {
                _qcId = value;
                Reset();
            }
        }
        public receipt Receipt
        {
            // Caches by null check, so if GetReceipt returns null the query runs again on every
            // read.
            get { return _receipt = _receipt ?? GetReceipt(); }
            set { _receipt = value; }
        }
        public receipt_udf ReceiptUdf
        {
            get
            {
                if (!isUdfCache)
                {
                    _receiptUdf = GetReceiptUdf();
                    isUdfCache = true;
                }
                return _receiptUdf;
            }
            set { _receiptUdf = value; }
        }
        public receipt_trade_partner ReceiptTradePartner
        {
            get
            {
                if (!isTradePartnerCache)
                {
                    _receiptTradePartner = GetReceiptTradePartner();
                    isTradePartnerCache = true;
                }
                return _receiptTradePartner;
            }
            set { _receiptTradePartner = value; }
        }
        public receipt_transport ReceiptTransport
        {
            get
            {
                if (!isTransportCache)
                {
                    isTransportCache = true;
                    _receiptTransport = GetReceiptTransport();
                }
                return _receiptTransport;
            }
            set { _receiptTransport = value; }
        }
        public receipt_arrival ReceiptArrival
        {
            get
            {
                if (!isArrivalCache)
                {
                    isArrivalCache = true;
                    _receiptArrival = GetReceiptArrival();
                }
                return _receiptArrival;
            }
            set { _receiptArrival = value; }
        }
        public receipt_process Process
        {
            get { return _process = _process ?? GetReceiptProcess(); }
            set { _process = value; }
        }
        public List<receipt_process_list> ProcessList
        {
            get { return _processList = _processList ?? GetReceiptProcessList(); }
            set { _processList = value; }
        }
        public List<receipt_detail> Details
        {
            get { return _receiptDetails = _receiptDetails ?? GetReceiptDetails(); }
            private set { _receiptDetails = value; }
        }
        public List<receipt_detail_history> ReceiptDetailHistorys
        {
            get { return _receiptDetailHistorys = _receiptDetailHistorys ?? GetReceiptDetailHistorys(); }
            private set { _receiptDetailHistorys = value; }
        }
        public Decimal MaxLineId
        {
            // Takes the LINE_ID of the last element, which is the largest only when Details is
            // ordered by LINE_ID; for example, ids 1, 2, 5 in that order give 5, and an empty list
            // gives 0.
            get { return Details.Count != 0 ? Details.Last().LINE_ID : Decimal.Zero; } }
        public CacheReceiptInfo(IWmsWorkContext unity)
        {
            _unity = unity;
        }
        /// <summary>
        /// Keeps the cache when the same non-empty id is passed again: calling Set with R1 twice
        /// reloads nothing the second time, while a first call or a new id resets everything.
        /// </summary>
        public void Set(string receiptId)
        {
            if ( string.IsNullOrEmpty(_receiptId) || _receiptId != receiptId)
            {
                _receiptId = receiptId;
                Reset();
            }
        }


        /// <summary>
        /// Clears every cached part and all four fetched flags so each getter queries again on its
        /// next read; details, arrival and detail history are cleared through their fields, and the
        /// QC details are dropped too.
        /// </summary>
        private void Reset()
        {
            Receipt = null;
            Process = null;
            ProcessList = null;
            ReceiptUdf = null;
            ReceiptTransport = null;
            ReceiptTradePartner = null;
            isUdfCache = false;
            isTransportCache = false;
            isTradePartnerCache = false;
            isArrivalCache = false;
            _receiptDetails = null;
            _receiptArrival = null;
            _receiptDetailHistorys = null;
            _qcDetails = null;
        }

        /// <summary>
        /// Eagerly fetches header, process, process list, transport, udf and trade partner, and
        /// marks the flagged ones as fetched; arrival, details and detail history are left to their
        /// getters.
        /// </summary>
        public void Load()
        {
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
        /// The flags are set only for a non-null udf, transport or partner, so a null passed for
        /// one is queried on the next read. Receipt, process and process list stay cached only
        /// when not null.
        /// </summary>
        public void SetData(receipt receipt = null, receipt_process process = null,
            List<receipt_process_list> processList = null, receipt_transport transport = null,
            receipt_trade_partner partner = null, receipt_udf udf = null)
        {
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
        /// Searches the lazily loaded Details, which runs the detail query on first use, and
        /// returns the first match or null.
        /// </summary>
        public receipt_detail GetDetailByExtId(decimal? extLineId)
        {
            return Details.FirstOrDefault(n => n.EXTERNAL_LINE_ID == extLineId);
        }

        /// <summary>
        /// Matches on LINE_ID; since MaxLineId reads LINE_ID as a plain decimal, a null lineId
        /// matches nothing and yields null.
        /// </summary>
        public receipt_detail GetDetail(decimal? lineId)
        {
            return Details.FirstOrDefault(n => n.LINE_ID == lineId);
        }
    }
}
