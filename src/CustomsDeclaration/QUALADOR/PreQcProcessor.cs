/*
 * Applies entered pre-QC results to receipts. Init takes the entries and notes their receipt ids.
 * Execute then creates any missing receiving QC and links the entries to QC lines, confirms the
 * linked entries per QC order, sets the SKU property of the matching receipt lot lines, and copies
 * entered LPNs onto receipt lines. The order matters: confirmation only takes entries that already
 * carry a QC id, which CreateQc fills in.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.QUALADOR
{
    public partial class PreQcProcessor
    {
        private IWmsWorkContext unity;
        CrudRepositoryBase repo;

        private List<QcInputDetailHistoryDTO> qcHistories;
        private List<string> receiptIds;

        public PreQcProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// Creates the receiving QC of the receipts that have none yet (InboundInfoService.CreateReceiptQc, saved), then
        /// points each entry without a QC line at the QC line of its receipt line.
        /// </summary>
        private void CreateQc()
        {
            // Runs one existence query per distinct receipt id.
            var noQcReceiptIds = receiptIds.Distinct().Where(id => !repo.GetQueryableByQuery<qc>(q => q.RECEIPT_ID == id).Any()).ToList();
            if (noQcReceiptIds.Any())
            {
                unity.Resolve<InboundInfoService>().CreateReceiptQc(noQcReceiptIds);
            }
            // Read after creation so that QC lines just created are found; entries whose receipt
            // line has no QC line keep an empty QC id and are not confirmed.
            var qcDetails = repo.GetByQuery<qc_detail>(d => receiptIds.Contains(d.RECEIPT_ID));
            foreach (var item in qcHistories.Where(h => string.IsNullOrEmpty(h.QC_ID)))
            {
                var qcDetail = qcDetails.FirstOrDefault(d => d.RECEIPT_ID == item.RECEIPT_ID && d.RECEIPT_LINE_ID == item.RECEIPT_LINE_ID);
                if (qcDetail != null)
                {
                    item.QC_ID = qcDetail.QC_ID;
                    item.LINE_ID = qcDetail.LINE_ID;
                }
            }
        }

        /// <summary>
        /// Confirms the entered results, one QC order at a time (QcAppService.ManualDetailOnekeyConfirm).
        /// </summary>
        private void ConfirmQc()
        {
            var qcAppService = unity.Resolve<QcAppService>();
            foreach (var group in qcHistories.Where(h => !string.IsNullOrEmpty(h.QC_ID)).GroupBy(h => h.QC_ID))
            {
                qcAppService.ManualDetailOnekeyConfirm(group.ToList());
            }
        }

        public void Init(List<QcInputDetailHistoryDTO> qcHistories)
        {
            this.qcHistories = qcHistories;
            // Receipt ids can repeat, one per entry; CreateQc removes duplicates before checking
            // for an existing QC.
            receiptIds = qcHistories.Select(x => x.RECEIPT_ID).ToList();
        }

        public void Execute()
        {
            CreateQc();
            ConfirmQc();
            UpdateSkuProperty();
            BindLpnId();
        }

        private void UpdateSkuProperty()
        {
            var details = repo.GetByQuery<receipt_detail_lot>(s => receiptIds.Contains(s.RECEIPT_ID), true);
            foreach (var item in qcHistories)
            {
                // Lot lines are matched on receipt id and on their LINE_ID against the entry's
                // receipt line id.
                var detail = details.Find(x => x.RECEIPT_ID == item.RECEIPT_ID && x.LINE_ID == item.RECEIPT_LINE_ID);
                if (detail != null)
                {
                    // Only the concession reason "premature" carries over; any other value,
                    // including none, gives "OK".
                    detail.SKU_PROPERTY = item.CONCESSION_REASON == "premature" ? "premature" : "OK";
                }
            }
        }

        private void BindLpnId()
        {
            var hasLpnDtos = qcHistories.Where(x => !string.IsNullOrEmpty(x.LPN_ID)).ToList();
            if (!hasLpnDtos.Any())
            {
                return;
            }

            // This local list hides the field of the same name and is narrowed to the receipts of
            // entries that carry an LPN.
            var receiptIds = hasLpnDtos.Select(x => x.RECEIPT_ID).ToList();
            var dbDetails = repo.GetByQuery<receipt_detail>(s => receiptIds.Contains(s.RECEIPT_ID), true);

            foreach (var item in hasLpnDtos)
            {
                // Entries without a matching receipt line are skipped.
                var dbDetail = dbDetails.Find(x => x.RECEIPT_ID == item.RECEIPT_ID && x.LINE_ID == item.RECEIPT_LINE_ID);
                if (dbDetail != null)
                {
                    dbDetail.LPN_ID = item.LPN_ID;
                }
            }
        }
    }
}
