/*
 * Produces receiving-history records for whole LPNs. Init stores the LPN ids and an optional
 * receiving location, and it must run before GetProcessData. GetProcessData loads the open receipt
 * lines on those LPNs and the lot rows of their receipts. It then hands each line, with its
 * matching lot row, to GenerateRDH, which builds the record through InboundFunction, applies the
 * location and fills the volume and weight totals.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inbound.GenerateData
{
    public  class WholeLpnGenerateDataProcess : IGenerateReceiptDetailHistoryProcess
    {
        private Quantum.Framework.IWmsWorkContext unity;

        private List<string> lpnIds;

        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;

        protected InboundFunction inboundFunction;

        private  string receivingLoc;

        public WholeLpnGenerateDataProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            this._repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            this.inboundFunction = unity.Resolve<InboundFunction>();
        }

        /// <summary>
        /// One receiving record for each receipt line on the given LPNs that still has quantity
        /// to receive (see GenerateRDH).
        /// </summary>
        public List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            // Null quantities count as 0, so a line expecting 10 with 4 received is taken, one
            // with 10 received is not, and a line with no expected quantity never is.
            var details = _repo.GetQueryableByQuery<receipt_detail>(d => lpnIds.Contains(d.LPN_ID) && (d.RECEIVED_QTY ?? 0) < (d.EXPECTED_QTY ?? 0), true).ToList();
            var receiptIds = details.Select(d => d.RECEIPT_ID).Distinct().ToList();
            // Loads every lot row of those receipts in one query; the matching to lines happens in
            // memory below.
            var detailLots = _repo.GetQueryableByQuery<receipt_detail_lot>(l => receiptIds.Contains(l.RECEIPT_ID), true).ToList();
            // Lots are matched by receipt and line; a line without one gets a null lot.
            return details.SelectMany(d => GenerateRDH(d, detailLots.FirstOrDefault(l => l.RECEIPT_ID == d.RECEIPT_ID && l.LINE_ID == d.LINE_ID))).ToList();
        }

        public void Init(List<string> lpnIds, string receivingLoc)
        {
            this.lpnIds = lpnIds;
            this.receivingLoc = receivingLoc;
        }

        /// <summary>
        /// 收货到托盘/容器  
        /// </summary>
        /// <returns></returns>
        public List<ReceiptDetailHistoryEditDTO> GenerateRDH(receipt_detail detail,receipt_detail_lot detailLot)
        {
            ReceiptDetailHistoryEditDTO receiptDetailHistoryEdit = null;
            receiptDetailHistoryEdit = inboundFunction.GenerateReceiptDetailHistory(detail, detailLot);
            // An empty location keeps whatever location GenerateReceiptDetailHistory set.
            if (!string.IsNullOrEmpty(receivingLoc))
            {
                receiptDetailHistoryEdit.LOC = receivingLoc;
            }
            // Each total is the received quantity times the unit value, e.g. 4 units at volume 0.5
            // give 2.
            receiptDetailHistoryEdit.TOTAL_VOLUME = receiptDetailHistoryEdit.RECEIVED_QTY *
                                                    receiptDetailHistoryEdit.VOLUME;
            receiptDetailHistoryEdit.TOTAL_GROSS_WGT = receiptDetailHistoryEdit.RECEIVED_QTY *
                                                       receiptDetailHistoryEdit.GROSS_WGT;
            receiptDetailHistoryEdit.TOTAL_NET_WGT =
                receiptDetailHistoryEdit.RECEIVED_QTY * receiptDetailHistoryEdit.NET_WGT;
            return new List<ReceiptDetailHistoryEditDTO> { receiptDetailHistoryEdit };
        }
    }
}
