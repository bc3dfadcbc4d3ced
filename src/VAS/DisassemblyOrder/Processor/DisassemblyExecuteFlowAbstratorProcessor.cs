/*
 * Base for steps that move a disassembly order forward. Exceute hands the order id to the shared
 * Process. The overrides here set the step's start and end dates and derive the order status from
 * them, using the subclass's IsStepInCompleted.
 */
using System;
using Autofac;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using Quantum.Framework;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    /// <summary>
    /// 执行流程处理抽象器
    /// </summary>
    public abstract class DisassemblyExecuteFlowAbstratorProcessor : DisassemblyFlowAbstratorProcessor,
        IDisassemblyFlowProcessor, IFlowProcessor, IProcessor
    {
        /// <summary>
        /// 表示步骤是否已经处理完成
        /// </summary>
        /// <returns></returns>
        protected abstract bool IsStepInCompleted();

        protected DisassemblyExecuteFlowAbstratorProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// 执行流程
        /// </summary>
        /// <param name="id">单据Id</param>
        public void Exceute(string id)
        {
            Process(id);
        }

        /// <summary>
        /// 更新单据流程信息
        /// </summary>
        protected override void UpdateOrderProcess()
        {
            if (stepManager.IsIgnoneFlowProcess(Step))
            {
                return;
            }

            disassembly_status orderProcess = OrderProcess;
            bool isDo = IsStepInCompleted();
            // The start date is set on the first run only, so repeated partial runs keep the
            // original start.
            if (orderProcess.EXECUTE_B_DATE == null)
            {
                orderProcess.EXECUTE_B_DATE = DateTime.Now;
            }

            // A complete step gets its end date once; later runs leave it unchanged.
            if (!isDo)
            {
                if (orderProcess.EXECUTE_E_DATE == null)
                {
                    orderProcess.EXECUTE_E_DATE = DateTime.Now;
                }
            }
        }

        protected override void UpdateOrderStatus()
        {
            // The status changes only when stepManager accepts the order's current status as a
            // partial status or one before this step; otherwise it is kept.
            if (stepManager.IsIgnoneProcess(Step) || !stepManager.HasPartStausOrBeforeStep(Order.DISASSEMBLY_STATUS))
            {
                return;
            }
            
            // The new status comes from the step and the process status derived from the process
            // record's start and end dates.
            Order.DISASSEMBLY_STATUS = stepManager.GetStepStatus(Step, CommonMethod.GetProcessStatus(OrderProcess.EXECUTE_B_DATE, OrderProcess.EXECUTE_E_DATE));
        }
    }
}
