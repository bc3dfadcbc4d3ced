/*
 * Runs checks and queries for inspection orders and billing statements. Two pre-checks refuse to
 * cancel approval of a receivable or payable statement that is missing, or whose UDF1 field holds
 * the sync flag. Two read methods summarise an inspection order's pending lines for one LPN and
 * list its detail history, one entry per LPN. Each method reads through the repositories held in
 * the fields and either returns a DTO or throws BusinessException, and none of them writes data.
 */
using Quantum.Applications;
using Quantum.Applications.Security;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.CustomsDeclaration.CALDEFEN;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Data;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class CALDEFENService : AppServiceBase
    {
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<Model.Models.scmwmsContext> unitofWorkWrap;
        private IBillingRecStatementRepository billingRecStatementRepository;
        private IBillingPayStatementRepository billingPayStatementRepository;
        /// <summary>
        /// 撤销批准前检查（应收帐单）
        /// </summary>
        /// <param name="statementId"></param>
        public void BeforeCancelingReceiveStatementApprovalCheck(string statementId, string udf1 = null)
        {
            // A null or empty udf1 falls back to "Y", so a caller that passes nothing compares
            // against that flag value.
            if (string.IsNullOrEmpty(udf1)) { udf1 = "Y"; }

            var statement = billingRecStatementRepository.GetByID(statementId);
            if (statement == null)
            {
                throw new BusinessException(string.Format(C.R("{0}:[{1}]不存在或已删除"), "billing_rec_statement", statementId));
            }
            // Existence is checked first, so a missing id gives the not-found error instead of the
            // flag comparison. A match on O_BRS_UDF1 gives the already-synced error.
            if (statement.O_BRS_UDF1 == udf1)
            {
                throw new BusinessException("对账单:[" + statementId + "]已同步不能撤销批准!");
            }

        }
        /// <summary>
        /// 撤销批准前检查（应付帐单）
        /// </summary>
        /// <param name="statementId"></param>
        public void BeforeCancelingBillingPayStatementApprovalCheck(string statementId, string udf1 = null)
        {
            // Same rule as the receivable check, applied to O_BPS_UDF1 on the payable statement.
            if (string.IsNullOrEmpty(udf1)) { udf1 = "Y"; }
            var statement = billingPayStatementRepository.GetByID(statementId);
            if (statement == null)
            {
                throw new BusinessException(string.Format(C.R("{0}:[{1}]不存在或已删除"), "billing_pay_statement", statementId));
            }
            if (statement.O_BPS_UDF1 == udf1)
            {
                throw new BusinessException("对账单:[" + statementId + "]已同步不能撤销批准!");
            }

        }
        /// <summary>
        /// 获取送检单抽检信息
        /// </summary>
        /// <param name="qcId"></param>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        public CaldefenQcQueryDto GetQcSummary(string qcId, string lpnId)
        {
            // Only detail rows of this order and LPN that are still in QcStatus.New count, and if
            // none remain the call fails with lpnId in the message.
            var data = repo.GetByQuery<qc_detail>(x => x.QC_ID == qcId && x.LPN_ID == lpnId && x.QC_STATUS_SC == QcStatus.New);
            if (data.IsEmpty())
            {
                throw new BusinessException(string.Format(C.R("CaldefenService_0001"), lpnId));
            }
            var qc = repo.GetByID<qc>(qcId);
            var receipt = repo.GetByID<receipt>(qc.RECEIPT_ID);
            var result = new CaldefenQcQueryDto
            {
                RECEIPT_ID = qc.RECEIPT_ID,
                EXTERNAL_RECEIPT_ID = receipt.EXTERNAL_RECEIPT_ID,
                QC_TYPE = qc.QC_TYPE_SC,
                QC_STATUS_SC = qc.QC_STATUS_SC.ToString(),
                QC_TOTAL_QTY = data.Sum(x => x.EXPECTED_QTY.Value),
                QC_QTY = data.Sum(x => x.EXPECTED_QTY.Value - x.QC_QTY.Value)
            };
            return result;
        }
        /// <summary>
        /// 获取送检单抽检明细历史
        /// </summary>
        /// <param name="qcId"></param>
        /// <returns></returns>
        public List<QcDetailHistoryQueryDTO> GetDetailHistory(string qcId)
        {
            var result = new List<QcDetailHistoryQueryDTO>();
            // An order with no history rows yields an empty list, not an error.
            var data = repo.GetByQuery<qc_detail_history>(x => x.QC_ID == qcId);
            if (data.IsEmpty())
            {
                return result;
            }
            // Grouping by LPN_ID keeps one DTO per LPN, mapped from the first row of each group in
            // query order. Later rows for the same LPN are dropped.
            var group = data.GroupBy(x => x.LPN_ID);
            foreach (var item in group)
            {
                var temp = item.FirstOrDefault();
                if (temp != null)
                {
                    var obj = temp.Map<qc_detail_history, QcDetailHistoryQueryDTO>();
                    result.Add(obj);
                }
            }
            return result;
        }


    }

}
