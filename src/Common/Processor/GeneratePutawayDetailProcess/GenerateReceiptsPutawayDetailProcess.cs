/*
 * Gathers the New-status putaway details of a set of receipts. Init stores the receipt id list,
 * which GetProcessData uses in its query.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess
{
    public class GenerateReceiptsPutawayDetailProcess : IGeneratePutawayDetailProcess
    {
        private CrudRepositoryBase repo;
        private List<string> receiptIds;

        public GenerateReceiptsPutawayDetailProcess(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void Init(List<string> receiptIds)
        {
            this.receiptIds = receiptIds;
        }

        /// <summary>
        /// The New-status putaway details of the receipts set by Init.
        /// </summary>
        public List<putaway_detail> GetProcessData()
        {
            // Details of receipts outside the list, or past New status, are left out; an empty
            // list yields no rows.
            return repo.GetByQuery<putaway_detail>(n => receiptIds.Contains(n.RECEIPT_ID) && n.PT_STATUS_SC == PutawayStatus.New, true, false);
        }
    }
}
