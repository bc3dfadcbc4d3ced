/*
 * Same layout as the payment service: Cancel with a list of receiptGuids returns List<SyncResult>,
 * Cancel with one statementId returns nothing, and PaySearch takes an edit DTO.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IStatementReceiptService
    {
        List<BillingStatementReceiptQueryDTO> Search(SearchParameters seachParameters);
        void Recipient(BillingStatementReceiptEditDTO dto);
        List<SyncResult> Cancel(List<string> receiptGuids);
        void Cancel(string statementId);
        void PaySearch(BillingStatementReceiptEditDTO dto);
    }
}
