/*
 * Inbound check step that does no processing of its own. Its status comes from comparing each
 * receipt detail's expected quantity with the quantity recorded in RD_UDF10. UpdateOrderStatus
 * computes that status, stores it in status, and then writes it to this step's process row along
 * with the recomputed flow.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.CustomizedProcessor
{
    public class InboundRegistrationCheckProcessor : InboundCustomizedFlowAbstratorProcessor
    {
        public InboundRegistrationCheckProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override void Processor()
        {
        }

        /// <summary>
        /// No detail processor takes part in this step.
        /// </summary>
        protected override InboundDetailAbstractProcessor ResolveDetailProcess()
        {
            return null;
        }

        /// <summary>
        /// 最终状态
        /// </summary>
        int status { get; set; }

        /// <summary>
        /// For example, one line expecting 10 with RD_UDF10 "4" gives Processing, all lines at "0"
        /// give New, and every line covered gives Complete, as does a receipt with no details.
        /// </summary>
        protected override int? GetShippingOrderStatus()
        {
            var details = Repo.GetQueryableByQuery<v_receipt_detail_list>(x => x.RECEIPT_ID == Order.RECEIPT_ID).AsNoTracking().ToList();

            if (!details.Any(x => x.EXPECTED_QTY > x.RD_UDF10.ConvertString2Decimal()))
            {
                return ProcessStatus.Complete;
            }

            if (details.Any(x => x.RD_UDF10.ConvertString2Decimal() > 0))
            {
                return ProcessStatus.Processing;
            }

            return ProcessStatus.New;
        }

        protected override void UpdateOrderStatus()
        {
            // status must be filled in before UpdateOrderProcess reads it; Value is safe because
            // the method returns a status on every path.
            status = GetShippingOrderStatus().Value;
            UpdateOrderProcess();
        }

        protected override void UpdateOrderProcess()
        {
            var orderProcess = Process;
            if (orderProcess != null)
            {
                orderProcess.PROCESS_STATUS = status;
                // New clears the begin date; otherwise an existing begin date is kept before
                // falling back to now.
                orderProcess.EXECUTE_B_DATE = status == 10 ? null : (orderProcess.EXECUTE_B_DATE ?? DateTime.Now);
                // Only status 30 keeps an end date, keeping an existing one before falling back
                // to now.
                orderProcess.EXECUTE_E_DATE = status != 30 ? null : (orderProcess.EXECUTE_E_DATE ?? DateTime.Now);
                // Rebuilds the receipt's inbound operation flow from all process rows after this
                // row changes.
                OrderProcess.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(Order.RECEIPT_ID, OrderProcess.RECEIPT_OPERATION_FLOW, AllProcess, "IN");
            }
        }
    }
}
