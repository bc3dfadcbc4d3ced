/*
 * Base for the steps that carry an assembly step forward. Exceute runs the shared Process. The
 * overrides then stamp the step's begin date on the first run and its end date once
 * IsStepInCompleted reports no remaining work. The order status is then derived from those two
 * dates.
 */
using System;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    public abstract class AssemblyExecuteFlowAbstratorProcessor : AssemblyFlowAbstratorProcessor, IAssemblyFlowProcessor
    {
        /// <summary>
        /// True while the step still has work left; false means the step is complete.
        /// </summary>
        protected abstract bool IsStepInCompleted();

        protected AssemblyExecuteFlowAbstratorProcessor(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {

        }

        public void Exceute(string id)
        {
            Process(id);
        }

        protected override void UpdateOrderProcess()
        {
            if (stepManager.IsIgnoneFlowProcess(this.Step))
            {
                return;
            }

            var orderProcess = OrderProcess;
            var isCompleted = IsStepInCompleted();
            // The begin date is set only on the first run and kept on later runs.
            if (!orderProcess.EXECUTE_B_DATE.HasValue)
            {
                orderProcess.EXECUTE_B_DATE = DateTime.Now;
            }
            if (!isCompleted)
            {
                // The end date is stamped once, when the step first becomes complete, and is never
                // moved by later runs.
                if (!orderProcess.EXECUTE_E_DATE.HasValue)
                {
                    orderProcess.EXECUTE_E_DATE = DateTime.Now;
                }
            }
        }

        protected override void UpdateOrderStatus()
        {
            if (stepManager.IsIgnoneProcess(this.Step))
            {
                return;
            }

            // The status is rewritten only when stepManager accepts the order's current status as
            // a part status or one before this step.
            if (!stepManager.HasPartStausOrBeforeStep(Order.ASSEMBLY_STATUS))
            {
                return;
            }

            Order.ASSEMBLY_STATUS = stepManager.GetStepStatus(this.Step, CommonMethod.GetProcessStatus(OrderProcess.EXECUTE_B_DATE, OrderProcess.EXECUTE_E_DATE));
        }
    }
}
