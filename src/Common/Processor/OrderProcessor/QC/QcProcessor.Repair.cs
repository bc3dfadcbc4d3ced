/*
 * Rebuilds a receipt's QC progress from its stored QC history records, as a repair of the QC
 * step's state. Repair loads the receipt through Init, then works bottom-up: history statuses are
 * adjusted, each QC detail line's quantities and status are recomputed from its histories, the QC
 * header status is derived from the lines, and finally the receipt's process step and operation
 * flow are reset to match. All queries are keyed on aipq.OrderId, so Init must run first.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor.QC
{
    public abstract class QcProcessor : InboundFlowAbstratorProcessor, IRepairProcessor
    {
        protected QcProcessor(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        public override string Description
        {
            get
            {
                return Quantum.FrameWorkCore.WebUI.C.R("质检");
            }
        }

        protected override InboundDetailAbstractProcessor ResolveDetailProcess()
        {
            return null;
        }

        /// <summary>The QC lines are checked by the QC services (this step has no detail processor); the step itself does no line work.</summary>
        protected override void Processor()
        {
        }

        /// <summary>The receipt header keeps no QC totals (as the palletizing and customized steps leave it).</summary>
        protected override void UpdateOrderInfo()
        {
        }

        /// <summary>The QC step changes no receipt UDF.</summary>
        protected override void UpdateOrderUdf()
        {
        }

        /// <summary>
        /// Steps run in this order because each one consumes the previous result: histories feed
        /// the detail lines, the lines feed the header, and the header drives the process step.
        /// </summary>
        public void Repair(string id)
        {
            RefreshNewRelatedData();
            Init(id);
            var qc=RepairQc();
            RepireOrder(qc);
        }
        /// <summary>
        /// 维护质检执行过程数据,返回质检单
        /// </summary>
        private Model.Models.qc RepairQc()
        {
            var qcHistories = RepairQcDetailHistory();
            var qcDetail=RepairQcDetail(qcHistories);
            var qc= RepairQcOrder(qcDetail);
            return qc;
        }
        private List<Model.Models.qc_detail_history> RepairQcDetailHistory()
        {
            var qcHistories = repo.GetByQuery<Model.Models.qc_detail_history>(n => n.RECEIPT_ID == aipq.OrderId);
            foreach (var item in qcHistories)
            {
                // Only histories with a positive quantity that are still New advance to
                // Processing; a null or zero QC_QTY fails the comparison and is left unchanged.
                if (item.QC_QTY > 0 && item.STATUS_SC == PutawayStatus.New)
                {
                    item.STATUS_SC = PutawayStatus.Processing;
                }
            }
            return qcHistories;
        }
        /// <summary>
        /// 维护质检子对象，返回质检子对象列表
        /// </summary>
        private List<Model.Models.qc_detail> RepairQcDetail(List<Model.Models.qc_detail_history> qcHistories)
        {
            // Groups the histories per QC line so each detail line looks up only its own records.
            var qcHistoryDics = qcHistories.GroupBy(n => n.QC_LINE_ID).ToDictionary(n => n.Key, n => n.ToList());
            var qcDetail = repo.GetByQuery<Model.Models.qc_detail>(n => n.RECEIPT_ID == aipq.OrderId);
            foreach (var item in qcDetail)
            {
                List<Model.Models.qc_detail_history> qcHistoryDetail = null;
                if (qcHistoryDics.ContainsKey(item.LINE_ID))
                {
                    qcHistoryDetail = qcHistoryDics[item.LINE_ID];
                }
                else
                {
                    qcHistoryDetail = new List<Model.Models.qc_detail_history>();
                }
                // Counters are zeroed before recomputing so running the repair again does not add
                // to earlier totals.
                item.QCD_QTY = 0;
                item.GOOD_QTY = 0;
                item.DAMAGE_QTY = 0;
                item.QCD_SKIP_QTY = 0;
                item.GOOD_SKIP_QTY = 0;
                // A line with no history has not been inspected and goes back to New.
                if (qcHistoryDetail.Count == 0)
                {
                    item.QC_STATUS_SC = QcStatus.New;
                    continue;
                }
                // Splits records into skipped (IS_SKIP_QC "Y") and inspected ones; all skipped
                // quantity counts as good.
                var qcHistoryDetailGroup=qcHistoryDetail.GroupBy(n => n.IS_SKIP_QC == "Y").ToDictionary(n => n.Key, n => n.ToList());
                if (qcHistoryDetailGroup.ContainsKey(true))
                {
                    item.QCD_SKIP_QTY = qcHistoryDetailGroup[true].Sum(n => n.QC_QTY.GetValueOrDefault());
                    item.GOOD_SKIP_QTY = item.QCD_SKIP_QTY;
                }
                if (qcHistoryDetailGroup.ContainsKey(false))
                {
                    // Any result other than "DAMAGE", including null, counts as good: inspected
                    // records of 6 good and 2 DAMAGE give GOOD_QTY 6, DAMAGE_QTY 2, QCD_QTY 8.
                    item.GOOD_QTY = qcHistoryDetailGroup[false].Where(n=>n.QC_RESULT_SC!="DAMAGE").Sum(n => n.QC_QTY.GetValueOrDefault());
                    item.DAMAGE_QTY = qcHistoryDetailGroup[false].Where(n => n.QC_RESULT_SC== "DAMAGE").Sum(n => n.QC_QTY.GetValueOrDefault());
                    item.QCD_QTY = item.GOOD_QTY + item.DAMAGE_QTY;
                }
                // The total includes skipped quantity, and a null EXPECTED_QTY counts as 0:
                // expected 10 with histories summing 8 stays Processing, while 10 or more with no
                // Processing record becomes Complete.
                item.QC_STATUS_SC = qcHistoryDetail.Any(n=>n.STATUS_SC==QcStatus.Processing)|| qcHistoryDetail.Sum(n=>n.QC_QTY)<item.EXPECTED_QTY.GetValueOrDefault()? QcStatus.Processing : QcStatus.Complete;
            }
            return qcDetail;
        }
        /// <summary>
        /// 维护质检主对象
        /// </summary>
        private Model.Models.qc RepairQcOrder(List<Model.Models.qc_detail> details)
        {
            var qc = repo.Get<Model.Models.qc>(n=>n.RECEIPT_ID== aipq.OrderId);
            // With no QC header there is nothing to set, and the null makes RepireOrder leave the
            // step at New.
            if (qc == null) return null;
            // The header is New when there are no lines or all are New, Processing if any line is,
            // and Complete otherwise.
            if (details.Count == 0 || !details.Any(n=>n.QC_STATUS_SC!=QcStatus.New))
            {
                qc.QC_STATUS_SC = QcStatus.New;
            }else if (details.Any(n => n.QC_STATUS_SC == QcStatus.Processing))
            {
                qc.QC_STATUS_SC = QcStatus.Processing;
            }else
            {
                qc.QC_STATUS_SC = QcStatus.Complete;
            }
            return qc;
        }
        /// <summary>
        /// 维护入库单
        /// </summary>
        private void RepireOrder(Model.Models.qc qc)
        {
            var process = aipq.GetProcess(Step);
            // The step is first reset to New with both dates cleared, so a header that has not
            // started leaves no timestamps.
            process.PROCESS_STATUS = ProcessStatus.New;
            var preExecuteBTime = process.EXECUTE_B_DATE;var preExecuteETime = process.EXECUTE_E_DATE;
            process.EXECUTE_B_DATE = null; process.EXECUTE_E_DATE = null;
            if (qc != null && qc.QC_STATUS_SC!=QcStatus.New)
            {
                // An earlier start time is kept, and the current time is used only when none was
                // recorded.
                process.EXECUTE_B_DATE = preExecuteBTime??DateTime.Now;
                if (qc.QC_STATUS_SC==QcStatus.Processing)
                {
                    process.PROCESS_STATUS = ProcessStatus.Processing;
                }
                else
                {
                    process.PROCESS_STATUS = ProcessStatus.Complete;
                    // The end time is set only on Complete, again preferring the earlier value.
                    process.EXECUTE_E_DATE = preExecuteETime ?? DateTime.Now;
                }
            }
            // The operation flow is regenerated last, after the step status has been settled.
            OrderProcess.RECEIPT_OPERATION_FLOW = GenerateOperationFlowStatus();
        }
    }
}
