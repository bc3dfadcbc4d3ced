/*
 * Cancel is overloaded: a list of receiptGuids returns List<SyncResult>, and a single statementId
 * returns nothing.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IStatementPaymentService
    {
        List<BillingStatementPaymentQueryDTO> Search(SearchParameters seachParameters);
        void Payment(BillingStatementPaymentEditDTO dto);
        List<SyncResult> Cancel(List<string> receiptGuids);
        void Cancel(string statementId);
    }
}
