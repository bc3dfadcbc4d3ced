/*
 * Base for the steps that undo an assembly step. Cancel runs the shared Process. The two overrides
 * then roll back the step's dates and the order status, using the subclass's IsStepProcessing to
 * decide whether part of the step still remains. If part remains, the start date stays and the
 * status becomes the step's part status. If none remains, both dates are cleared and the status
 * falls back to what the preceding step's dates imply.
 */
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    public abstract class AssemblyCancelFlowAbstratorProcessor : AssemblyFlowAbstratorProcessor, IAssemblyCancelFlowProcessor, ICancelProcessor
    {
        protected AssemblyCancelFlowAbstratorProcessor(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// True when part of this step's work remains after the cancel.
        /// </summary>
        protected abstract bool IsStepProcessing();

        public void Cancel(string id)
        {
            Process(id);
        }

        protected override void UpdateOrderProcess()
        {
            // Steps that stepManager marks to ignore keep their dates unchanged.
            if (stepManager.IsIgnoneFlowProcess(this.Step))
            {
                return;
            }

            var orderProcess = OrderProcess;
            var isProcessing = IsStepProcessing();
            // The end date is always cleared, because a cancelled step cannot stay finished; the
            // start date is cleared too only when nothing of the step remains.
            orderProcess.EXECUTE_E_DATE = null;
            if (!isProcessing)
            {
                orderProcess.EXECUTE_B_DATE = null;
            }
        }

        protected override void UpdateOrderStatus()
        {
            if (stepManager.IsIgnoneProcess(this.Step))
            {
                return;
            }

            if (!IsStepProcessing())
            {
                Order.ASSEMBLY_STATUS = stepManager.GetPreviousStatus(this.Step, GetPreviousProcess());
            }
            else
            {
                Order.ASSEMBLY_STATUS = stepManager.StepProcessStatus.PartStatus;
            }
        }

        private int GetPreviousProcess()
        {
            // Steps are ordered by SEQ_NO to find this step's position. An index of 0 (first step)
            // or -1 (not found) throws, since there is no earlier step to fall back to.
            var list = relatedData.GetStatus().OrderBy(a => a.SEQ_NO).ToList();
            int current = list.FindIndex(n => n.STATUS == Step);
            if (current <= 0) //前面肯定会存在当前步骤
            {
                throw new ArgumentException(C.R($"流程{Step}已经是第一个执行步骤"));
            }

            var assemblyStatus = list[current - 1];
            // The preceding step's process state is worked out from its own begin and end dates.
            return CommonMethod.GetProcessStatus(assemblyStatus.EXECUTE_B_DATE, assemblyStatus.EXECUTE_E_DATE);
        }
    }
}
