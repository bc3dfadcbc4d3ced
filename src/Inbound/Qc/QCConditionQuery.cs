/*
 * Decides whether a receipt's receiving may still be cancelled once QC is done. Each check
 * combines an owner-level system-setting switch with the receipt's qc header and, at header level,
 * a completed receiving step in receipt_process_list. All lookups go through the repository
 * resolved from the work context in the constructor.
 */
using System.Linq;

using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;

using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Views;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;

using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Define;

namespace SCM.WMS7.Service.Inbound.Qc
{
    /// <summary>
    /// QC單條件查詢服務
    /// </summary>
    public class QCConditionQuery : IQCConditionQuery
    {
        Quantum.Framework.IWmsWorkContext unity;
        CrudRepositoryBase repo;

        public QCConditionQuery(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// 查詢業主是否允許取消ASN收貨
        /// </summary>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        public bool IsQcResultProcessingAllowCancelReceivingSwithOn(string ownerId)
        {
            // The switch read is the one under the key IS_SPLIT_RDH_AFTER_QC_CONFIRM, looked up
            // for the given owner.
            return CacheSysSetting.IsSettingSwitchOn(unity, CacheSysSetting.IS_SPLIT_RDH_AFTER_QC_CONFIRM, ownerId, false);
        }

        /// <summary>
        /// 查詢是否允許取消收貨
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        public bool IsCanCancelReceivingAfterQcCompleted(string receiptId)
        {
            qc qcInfo = this.repo.Get<qc>(n => n.RECEIPT_ID == receiptId, false);
            // A receipt with no QC header, a flow other than Qc or a status other than Complete
            // returns false before the owner switch is read.
            if (qcInfo == null || qcInfo.QC_FLOW_SC != QcFlow.Qc || qcInfo.QC_STATUS_SC != QcStatus.Complete)
            {
                return false;
            }

            //是否啟用QC結果確認後，允許取消收貨的Switch
            if (!IsQcResultProcessingAllowCancelReceivingSwithOn(qcInfo.OWNER_ID))
            {
                return false;
            }

            // Any() needs only one matching row: a Complete receiving-step process row for this
            // receipt.
            bool isCompleteReceivingStep = repo.GetQueryableByQuery<receipt_process_list>(n => n.RECEIPT_ID == receiptId && n.EXECUTE_RPSTEP_SC == ReceiptStep.Receiving && n.PROCESS_STATUS == ProcessStatus.Complete, false).Any();
            if (isCompleteReceivingStep)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// qcDetail must not be null, because its OWNER_ID is read first. Here the detail line must
        /// be Complete, not the header, and the header only has to be of flow Qc.
        /// </summary>
        public bool IsCanCancelReceivingAfterQcDetailCompleted(string receiptId,qc_detail qcDetail)
        {
            //是否啟用QC結果確認後，允許取消收貨的Switch
            if (!IsQcResultProcessingAllowCancelReceivingSwithOn(qcDetail.OWNER_ID))
            {
                return false;
            }

            //是否快速收貨單
            var type = repo.Get<qc>(n => n.RECEIPT_ID == receiptId, false)?.QC_FLOW_SC;
            //是否完成qc
            var status = qcDetail?.QC_STATUS_SC;
            return type == QcFlow.Qc && status == QcStatus.Complete;
        }
    }
}
