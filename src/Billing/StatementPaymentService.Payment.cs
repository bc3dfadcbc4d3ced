/*
 * Handles billing statement payments: searching payment rows, recording a payment, and cancelling
 * payments either for a whole statement or by payment GUID. All work other than search goes to a
 * RecipientProcessor resolved from the work context. Each call first binds the processor to a
 * statement id with SetData and only then runs Exceute, CancelAll or Cancel. The batch cancel
 * groups the requested rows by statement and reports success or failure for each statement instead
 * of throwing.
 */
using FENLARIA.WMS7.Model.Models;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using billing_statement_payment = SCM.WMS7.Model.Models.billing_statement_payment;
using SCM.WMS7.Service.Common.Processor.BillingPayStatement;
using FENLARIA.WMS7.Service.Common.Processor.BillingPayStatement;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Billing
{
    public class StatementPaymentService : IStatementPaymentService
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;

        public StatementPaymentService(IWmsWorkContext unity)
        {
            _unity = unity;
            InitUnity();
        }

        private void InitUnity()
        {
            // Resolved once at construction and used only by the batch cancel lookup.
            _repo = _unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<BillingStatementPaymentQueryDTO> Search(SearchParameters seachParameters)
        {
            // Maps billing_statement_payment rows to the query DTO according to the dynamic search
            // parameters.
            return _unity.Resolve<BaseDataServiceEx>().GetQueryModeList<billing_statement_payment, BillingStatementPaymentQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 付款
        /// </summary>
        /// <param name="dto"></param>
        public void Payment(BillingStatementPaymentEditDTO dto)
        {
            RecipientProcessor processor = _unity.Resolve<RecipientProcessor>();
            // SetData must come before Exceute so the processor works on the statement named in
            // the DTO.
            processor.SetData(dto.STATEMENT_ID);
            processor.Exceute(dto);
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
            // Only rows whose GUID is in the list are loaded, so GUIDs matching no row get no
            // result entry and an empty list returns an empty result.
            var data = _repo.GetByQuery<billing_statement_payment>(n => receiptGuids.Contains(n.GUID)).GroupBy(n => n.STATEMENT_ID);

            foreach (var statementGroup in data)
            {
                // Each statement is cancelled in its own try block, so a failure is recorded as
                // IS_OK N with the exception message and the loop moves on. For example, GUIDs a
                // and b on statement S1 and c on S2 lead to Cancel([a,b]) for S1, then Cancel([c])
                // for S2.
                try
                {
                    processor.SetData(statementGroup.Key);
                    processor.Cancel(statementGroup.Select(n=>n.GUID).ToList());
                    resultReultList.Add(new SyncResult()
                    {
                        DATA_ID = statementGroup.Key,
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    resultReultList.Add(new SyncResult()
                    {
                        DATA_ID = statementGroup.Key,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            return resultReultList;
        }
    }
}
