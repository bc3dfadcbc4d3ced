/*
 * Exposes customs-declaration operations for statements and quality checks. The push methods and
 * SaveQcResultByLpn all follow one pattern: resolve a processor, take a named lock keyed on the
 * record id for the current warehouse, then call Init and Execute on the processor inside that
 * lock. The two approval checks look up a receivable or payable statement and refuse to proceed
 * when its UDF1 flag matches a sync marker. The remaining QC methods are read-only queries that
 * summarise pending detail lines or reduce history to one row per LPN.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.Service.Common.EFEx;
using FunctionStatusProxyService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.CustomsDeclaration.CALDEFEN;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.History;
using SCM.WMS7.DTO.Rule;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Utilis;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.Participant.AfterReceiving;
using SCM.WMS7.DTO.CommonContract.Enum;
using SCM.WMS7.Service.CommonContract;
using SCM.WMS7.DTO.Other.Constant;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.CustomsDeclaration.CALDEFEN;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// Service half that adds BMS statement pushes, pre-cancel approval checks and LPN-level
    /// quality check handling on top of AppServiceBase.
    /// </summary>
    public class CALDEFENService : AppServiceBase
    {
        /// <summary>
        /// Resolved from the work context, not taken from the constructor's unitOfWork arguments;
        /// used by the QC queries.
        /// </summary>
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;
        /// <summary>
        /// Injected repositories used only to load statements for the cancel-approval checks.
        /// </summary>
        private IBillingRecStatementRepository billingRecStatementRepository;
        private IBillingPayStatementRepository billingPayStatementRepository;

        public CALDEFENService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap,
            IBillingRecStatementRepository billingRecStatementRepository,
            IBillingPayStatementRepository billingPayStatementRepository) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // Both resolutions go through the container even though matching objects are passed to
            // the base constructor.
            repo = unity.Resolve<CrudRepositoryBase>();
            unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.billingRecStatementRepository = billingRecStatementRepository;
            this.billingPayStatementRepository = billingPayStatementRepository;
        }



        /// <summary>
        /// 应收对账单推送BMS
        /// </summary>
        public void RecStatementPushBms(string id)
        {
            var order = Unity.Resolve<RecStatementPushProcess>();

            // The lock name plus statement id scopes exclusion to one statement, so two pushes of
            // the same receivable statement cannot run Init and Execute at once.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("RecStatementPush", id))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                // Lock is called before Init so the processor reads the statement only after
                // exclusion is in place.
                lockManager.Lock();

                order.Init(id);
                order.Execute();
            }
        }

        /// <summary>
        /// 应付对账单推送BMS
        /// </summary>
        public void PayStatementPushBms(string id)
        {
            var order = Unity.Resolve<PayStatementPushProcess>();

            // Uses a separate lock name from the receivable push, so a payable and a receivable
            // push with the same id do not block each other.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PayStatementPush", id))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                lockManager.Lock();

                order.Init(id);
                order.Execute();
            }
        }

        /// <summary>
        /// 撤销批准前检查，如果同步了则不能撤销批准
        /// </summary>
        public void BeforeCancelingReceiveStatementApprovalCheck(string statementId, string udf1 = null)
        {
            // A missing or empty marker falls back to "Y", so a call with no second argument
            // checks for the default sync flag.
            if (string.IsNullOrEmpty(udf1))
            {
                udf1 = "Y";
            }
            var rs = billingRecStatementRepository.GetByID(statementId);
            if (rs == null)
            {
                // A statement id that does not resolve is reported as missing or deleted rather
                // than passing the check.
                throw new BusinessException(string.Format(C.R("{0}:[{1}]不存在或已删除"), "billing_rec_statement", statementId));
            }

            // Only an exact match blocks: with udf1 null it becomes "Y", and a statement whose
            // O_BRS_UDF1 is "Y" throws, while "N" or null passes silently.
            if (rs.O_BRS_UDF1 == udf1)
            {
                throw new BusinessException("对账单:[" + statementId + "]已同步不能撤销批准!");
            }
        }

        /// <summary>
        /// 撤销批准前检查，如果同步了则不能撤销批准
        /// </summary>
        public void BeforeCancelingBillingPayStatementApprovalCheck(string statementId, string udf1 = null)
        {
            if (string.IsNullOrEmpty(udf1))
            {
                udf1 = "Y";
            }
            var rs = billingPayStatementRepository.GetByID(statementId);
            if (rs == null)
            {
                throw new BusinessException(string.Format(C.R("{0}:[{1}]不存在或已删除"), "billing_pay_statement", statementId));
            }
            // Same rule as the receivable check but against O_BPS_UDF1 on the payable statement.
            if (rs.O_BPS_UDF1 == udf1)
            {
                throw new BusinessException("对账单:[" + statementId + "]已同步不能撤销批准!");
            }
        }


        #region 质检推送优化
        public CaldefenQcQueryDto GetQcSummary(string qcId,string lpnId)
        {
            // Only lines of this QC and LPN still in New status are counted; if none remain the
            // LPN is rejected with a localized message.
            var qcDetails = repo.GetByQuery<qc_detail>(x => x.QC_ID == qcId && x.LPN_ID == lpnId && x.QC_STATUS_SC == QcStatus.New, true, false).ToList();
            if (qcDetails.IsEmpty())
            {
                var msg = string.Format(C.R("CaldefenService_0001"), lpnId);
                throw new BusinessException(msg);
            }
            var qc = repo.GetByID<qc>(qcId);
            var receipt = repo.GetByID<receipt>(qc.RECEIPT_ID);
            var result = new CaldefenQcQueryDto
            {
                RECEIPT_ID = qc.RECEIPT_ID,
                EXTERNAL_RECEIPT_ID = receipt.EXTERNAL_RECEIPT_ID,
                QC_TYPE = qc.QC_TYPE_SC,
                QC_STATUS_SC = qc.QC_STATUS_SC.ToString(),
                QC_TOTAL_QTY = qcDetails.Sum(x => x.EXPECTED_QTY.Value),
                QC_QTY = qcDetails.Sum(x => x.EXPECTED_QTY.Value - x.QC_QTY.Value),                
            };
            return result;
        }

        /// <summary>
        /// 获取LPN维度的抽检历史记录
        /// </summary>
        public List<QcDetailHistoryQueryDTO> GetDetailHistory(string qcId)
        {
            var qcDetailHistorys = new List<QcDetailHistoryQueryDTO>();
            // Loads every history row of the QC; an empty result returns an empty list rather than
            // null.
            var list = repo.GetByQuery<qc_detail_history>(x => x.QC_ID == qcId, true, false).ToList();
            if (list.IsEmpty())
            {
                return qcDetailHistorys;
            }

            // Reduces history to one DTO per distinct LPN_ID, taking the first row of each group
            // in the order the query returned them.
            foreach (var group in list.GroupBy(x => x.LPN_ID))
            {
                var first = group.FirstOrDefault();
                if (first != null)
                {
                    var qcDetailHistory = AutoMapperTool.Map<qc_detail_history, QcDetailHistoryQueryDTO>(first);
                    qcDetailHistorys.Add(qcDetailHistory);
                }
            }
            return qcDetailHistorys;
        }

        public void SaveQcResultByLpn(QcDetailEditDTO dto)
        {
            var order = Unity.Resolve<CaldefenQcProcess>();
            // The lock is keyed on the QC id with the LPN as location, so different LPNs of one QC
            // can be saved concurrently but the same LPN cannot.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("QcByLpn", dto.QC_ID, location: dto.LPN_ID))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                lockManager.Lock();
                order.Init(dto);
                order.Execute();
            }
        }

        #endregion
    }
}
