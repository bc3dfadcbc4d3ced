/*
 * Lets callers set the step number and description for a receipt-processing step at runtime
 * instead of fixing them in the class. CancelAll uses that step number to find the receipt's
 * matching step record, resets it to New and recomputes the receipt's operation flow. Both updates
 * are then committed together.
 */
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor
{
    public class ReceiptCustomProcessor : InboundProcessor
    {
        public ReceiptCustomProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// Step reads CustomStep, so CustomStep must be set before CancelAll; left unset it is 0
        /// and matches only steps whose code is 0.
        /// </summary>
        protected override int Step => CustomStep;
        protected override string Description => CustomStepDescription;

        public int CustomStep { set; get; }
        public string CustomStepDescription { set; get; }

        public override void CancelAll(string id)
        {
            IsForward = true;
            var model = aips.GetByID<receipt_process>(id);
            // An unknown receipt id ends the method with no update and no commit.
            if (model != null)
            {
                var ReceiptStepList = aips.GetByQuery<receipt_process_list>(q => q.RECEIPT_ID == id)
                    .OrderBy(o => o.SEQ_NO).ToList();
                // Only the first matching step, in SEQ_NO order, is reset; if none matches,
                // nothing is saved.
                var step = ReceiptStepList.FirstOrDefault(q => q.RECEIPT_ID == id && q.EXECUTE_RPSTEP_SC == Step);
                if (step != null)
                {
                    step.PROCESS_STATUS = ProcessStatus.New;
                    step.EXECUTE_E_DATE = null;
                    step.EXECUTE_B_DATE = null;
                    aips.Update(step);
                    // The flow is recomputed from the step list that holds the reset step, so the
                    // receipt reflects the cancellation before the commit.
                    model.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(id, model.RECEIPT_OPERATION_FLOW, ReceiptStepList, "IN", false);
                    aips.Update(model);
                    _unitofWork.Commit();
                }
            }
        }
    }
}
