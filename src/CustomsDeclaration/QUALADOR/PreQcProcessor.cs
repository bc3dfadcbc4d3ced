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

        /// <summary>
        /// Must be called before Execute; the receipt ids it collects limit the lot and detail
        /// lookups.
        /// </summary>
        public void Init(List<QcInputDetailHistoryDTO> qcHistories)
        {
            this.qcHistories = qcHistories;
            receiptIds = qcHistories.Select(x => x.RECEIPT_ID).ToList();
        }

        /// <summary>
        /// The order is fixed: the QC records are created and confirmed before the lot property and
        /// pallet labels are written.
        /// </summary>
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
                var detail = details.Find(x => x.RECEIPT_ID == item.RECEIPT_ID && x.LINE_ID == item.RECEIPT_LINE_ID);
                if (detail != null)
                {
                    // Any concession reason other than "premature" marks the lot "OK", including a
                    // null reason.
                    detail.SKU_PROPERTY = item.CONCESSION_REASON == "premature" ? "premature" : "OK";
                }
            }
        }

        /// <summary>
        /// Only rows carrying a pallet label are applied; rows whose receipt line is not found are
        /// skipped without error.
        /// </summary>
        private void BindLpnId()
        {
            var hasLpnDtos = qcHistories.Where(x => !string.IsNullOrEmpty(x.LPN_ID)).ToList();
            if (!hasLpnDtos.Any())
            {
                return;
            }

            var receiptIds = hasLpnDtos.Select(x => x.RECEIPT_ID).ToList();
            var dbDetails = repo.GetByQuery<receipt_detail>(s => receiptIds.Contains(s.RECEIPT_ID), true);

            foreach (var item in hasLpnDtos)
            {
                var dbDetail = dbDetails.Find(x => x.RECEIPT_ID == item.RECEIPT_ID && x.LINE_ID == item.RECEIPT_LINE_ID);
                if (dbDetail != null)
                {
                    dbDetail.LPN_ID = item.LPN_ID;
                }
            }
        }
    }
}
