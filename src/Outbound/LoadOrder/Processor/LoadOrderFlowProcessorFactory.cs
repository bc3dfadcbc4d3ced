using Quantum.Framework;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.Outbound.LoadOrder.Processor
{
    /// <summary>
    /// Creates the flow and cancel processors of the load steps from the work context.
    /// </summary>
    public class LoadOrderFlowProcessorFactory : ILoadOrderFlowProcessorFactory
    {
        /// <summary>
        /// 容器
        /// </summary>
        private IWmsWorkContext unity;

        public LoadOrderFlowProcessorFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// The flow processor of a step, registered under the step's code (LoadCompleteProcessor for Load).
        /// </summary>
        public ILoadOrderFlowProcessor CreateProcess(int step)
        {
            return unity.Resolve<ILoadOrderFlowProcessor>(step.ToString());
        }

        /// <summary>
        /// The cancel processor of a step, registered under the step's code (CancelLoadCompleteProcessor for Load).
        /// </summary>
        public ILoadOrderCancelFlowProcessor CreateCancelProcess(int step)
        {
            return unity.Resolve<ILoadOrderCancelFlowProcessor>(step.ToString());
        }

    }
}
