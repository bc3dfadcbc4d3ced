/*
 * Base for steps that undo a disassembly order step. Cancel hands the order id to the shared
 * Process. The overrides here roll back the step's process record and the order status, using the
 * subclass's IsStepProcessing to tell a partial undo from a full one.
 */
using System;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    /// <summary>
    /// 流程取消处理基类
    /// </summary>
    public abstract class DisassemblyCancelFlowAbstratorProcessor : DisassemblyFlowAbstratorProcessor,
        IDisassemblyCancelFlowProcessor, ICancelProcessor
    {
        /// <summary>
        /// 表示步骤是否处于正在处理中
        /// </summary>
        /// <returns></returns>
        protected abstract bool IsStepProcessing();

        protected DisassemblyCancelFlowAbstratorProcessor(IWmsWorkContext unity) : base(unity)
        {
        }


        /// <summary>
        /// 取消流程
        /// </summary>
        /// <param name="id">单据Id</param>
        public void Cancel(string id)
        {
            Process(id);
        }

        /// <summary>
        /// 更新单据处理情况
        /// </summary>
        protected override void UpdateOrderProcess()
        {
            if (stepManager.IsIgnoneFlowProcess(Step))
            {
                return;
            }

            disassembly_status orderProcess = OrderProcess;
            bool isDoing = IsStepProcessing();
            // A cancelled step is never finished, so its end date is always cleared. The start
            // date is also cleared once nothing of the step remains, which lets a later run set a
            // fresh one.
            orderProcess.EXECUTE_E_DATE = null;
            // 对于未执行中状态变可以正确的执行开始时间
            if (!isDoing)
            {
                orderProcess.EXECUTE_B_DATE = null;
            }
        }

        /// <summary>
        /// 更新单据状态
        /// </summary>
        protected override void UpdateOrderStatus()
        {
            if (stepManager.IsIgnoneProcess(Step))
            {
                return;
            }

            // When fully undone, the order takes the status stepManager gives for the step before
            // this one, based on that step's own progress; otherwise it takes this step's partial
            // status.
            if (!IsStepProcessing())
            {
                Order.DISASSEMBLY_STATUS =
                    stepManager.GetPreviousStatus(Step, GetPreviousProcess());
                return;
            }

            Order.DISASSEMBLY_STATUS = stepManager.StepProcessStatus.PartStatus;
        }

        /// <summary>
        /// 获取之前的执行过程状态
        /// </summary>
        /// <returns></returns>
        private int GetPreviousProcess()
        {
            // Steps are ordered by SEQ_NO. If this step is at index 0 or is not found (-1), there
            // is no previous step and it throws. Example: with steps ordered A, B, C and this step
            // C, B's start and end dates decide the returned process status.
            var statusList = relatedData.GetStatus().OrderBy(a => a.SEQ_NO).ToList();

            var stepIndex = statusList.FindIndex(n => n.STATUS == Step);

            if (stepIndex <= 0)
            {
                throw new ArgumentException(R($"流程{Step}已经是第一个执行步骤"));
            }

            var previous = statusList[stepIndex - 1];
            return CommonMethod.GetProcessStatus(previous.EXECUTE_B_DATE, previous.EXECUTE_E_DATE);
        }
    }
}
