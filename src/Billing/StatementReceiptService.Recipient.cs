/*
 * Handles billing statement receipts: searching receipts, recording a receipt, updating a
 * receipt's payment fields, and cancelling receipts for a whole statement or by receipt GUID.
 * Recording and cancelling go through a RecipientProcessor. SetData must bind it to a statement
 * before Exceute, CancelAll or Cancel runs. PaySearch skips the processor, edits the receipt
 * through the repository and commits the unit of work itself. The batch cancel groups receipts by
 * statement, rebinds one shared processor for each group, and collects one result per statement so
 * a single failure does not stop the batch.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.BillingStatement;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Billing
{
    public class StatementReceiptService : IStatementReceiptService
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Used only by PaySearch to commit its repository update; no other method here calls
        /// Commit.
        /// </summary>
        protected UnitOfWork<scmwmsContext> _unitofWork;

        public StatementReceiptService(IWmsWorkContext unity)
        {
            _unity = unity;
            InitUnity();
        }

        private void InitUnity()
        {
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<BillingStatementReceiptQueryDTO> Search(SearchParameters seachParameters)
        {
            // Maps billing_statement_receipt rows to the query DTO according to the dynamic search
            // parameters.
            return _unity.Resolve<BaseDataServiceEx>().GetQueryModeList<billing_statement_receipt, BillingStatementReceiptQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 收款
        /// </summary>
        /// <param name="dto"></param>
        public void Recipient(BillingStatementReceiptEditDTO dto)
        {
            RecipientProcessor processor = _unity.Resolve<RecipientProcessor>();
            // Binds the processor to the DTO's statement before Exceute records the receipt.
            processor.SetData(dto.STATEMENT_ID);
            processor.Exceute(dto);
        }

        /// <summary>
        /// 付款查询
        /// </summary>
        /// <param name="dto"></param>
        public void PaySearch(BillingStatementReceiptEditDTO dto)
        {
            var db = _unity.Resolve<BaseDataServiceEx>();

            // Looks up the stored receipt by the DTO's GUID and takes the first match.
            var olbReceipt = _repo.GetByQuery<billing_statement_receipt>(x => x.GUID == dto.GUID)?.FirstOrDefault();
            // Only the payment deal number and payment status are copied from the DTO; its other
            // fields are not applied.
            olbReceipt.PAYMENT_DEAL_NO = dto.PAYMENT_DEAL_NO;
            olbReceipt.PAYMENT_STATUS = dto.PAYMENT_STATUS;
            _repo.Update(olbReceipt);

            // The commit happens inside this call, so the two payment fields are saved before
            // PaySearch returns.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 取消
        /// </summary>
        /// <param name="statementId"></param>
        public void Cancel(string statementId)
        {
            RecipientProcessor processor = _unity.Resolve<RecipientProcessor>();
            processor.SetData(statementId);
            processor.CancelAll();
        }

        /// <summary>
        /// 取消
        /// </summary>
        /// <param name="receiptGuids"></param>
        public List<SyncResult> Cancel(List<string> receiptGuids)
        {
            List<SyncResult> resultReultList = new List<SyncResult>();
            RecipientProcessor processor = _unity.Resolve<RecipientProcessor>();
            // Grouping by STATEMENT_ID lets all selected receipts of one statement be cancelled in
            // a single processor call.
            var data = _repo.GetByQuery<billing_statement_receipt>(n => receiptGuids.Contains(n.GUID)).GroupBy(n => n.STATEMENT_ID);

            foreach (var scrs in data)
            {
                // A failing statement is recorded as IS_OK N with the exception message, and the
                // remaining groups are still processed; successful groups get IS_OK Y.
                try
                {
                    processor.SetData(scrs.Key);
                    processor.Cancel(scrs.Select(n=>n.GUID).ToList());
                    resultReultList.Add(new SyncResult()
                    {
                        DATA_ID = scrs.Key,
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    resultReultList.Add(new SyncResult()
                    {
                        DATA_ID = scrs.Key,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            return resultReultList;
        }
    }
}
