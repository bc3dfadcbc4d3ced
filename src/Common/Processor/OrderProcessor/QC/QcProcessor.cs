/*
 * Shared QC step logic for receipt flows, where subclasses only choose the Step. Repair rebuilds
 * the QC detail history, then the QC details and then the QC order, each built from the previous
 * result. It then resets the step's process record and the order's operation flow from the
 * resulting QC status. No detail processor is supplied for QC.
 */
using Dapper;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.Data;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inspection;
using SCM.WMS7.Service.Operation;
using SCM.WMS7.Service.Platform;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor.QC
{
    /// <summary>
    /// 必然QC业务处理
    /// </summary>
    public abstract partial class QcProcessor : InboundFlowAbstratorProcessor, IRepairProcessor
    {
        protected QcProcessor(IWmsWorkContext unity) : base(unity)
        {
        }
       
        public override string Description => "质检".R();
        protected override InboundDetailAbstractProcessor ResolveDetailProcess()
        {
            return null;
        }

        public void Repair(string id)
        {
            // Related data is refreshed and the receipt loaded by Init before any repair step
            // reads them, so this order matters.
            RefreshNewRelatedData();
            Init(id);
            var qc = RepairQc();
            RepireOrder(qc);
        }

        qc RepairQc()
        {
            List<qc_detail_history> qcDetails = RepairQcDetailHistory();
            var qcDetails2 = RepairQcDetail(qcDetails);

            var qc = RepairQcOrder(qcDetails2);
            return qc;
        }


        void RepireOrder(qc qc)
        {
            // The process is first reset to New with no dates, so a null or still-New QC leaves
            // the step as New with both dates cleared.
            var process = aipq.GetProcess(Step);
            process.PROCESS_STATUS = ProcessStatus.New;

            var date = process.EXECUTE_B_DATE;
            var date2 = process.EXECUTE_E_DATE;
            process.EXECUTE_B_DATE = null;
            process.EXECUTE_E_DATE = null;
            // For example, QC Processing keeps the old begin date, or now, and no end date, while
            // any other non-New status marks the step Complete and fills the end date the same
            // way.
            if (qc != null && qc.QC_STATUS_SC != QcStatus.New)
            {
                process.EXECUTE_B_DATE = date ?? DateTime.Now;
                if (qc.QC_STATUS_SC == QcStatus.Processing)
                {
                    process.PROCESS_STATUS = ProcessStatus.Processing;
                }
                else
                {
                    process.PROCESS_STATUS = ProcessStatus.Complete;
                    process.EXECUTE_E_DATE = date2 ?? DateTime.Now;
                }
            }
            // The flow summary is regenerated after the status change so that it reflects the
            // change.
            OrderProcess.RECEIPT_OPERATION_FLOW = GenerateOperationFlowStatus();
        }
    }

}
