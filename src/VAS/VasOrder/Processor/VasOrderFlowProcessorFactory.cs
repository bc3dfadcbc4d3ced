/*
 * Gives out the execute or cancel processor for a VAS order step, asking the work context for the
 * implementation registered under the step code as its name.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extention;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Production.Stockup.Cache.Process;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    /// <summary>
    /// 工单执行处理工厂
    /// </summary>
    public class VasOrderFlowProcessorFactory : IVasOrderFlowProcessorFactory
    {
        /// <summary>
        /// 平台传递服务
        /// </summary>
        private IWmsWorkContext unity;


        /// <summary>
        /// The processors are registered by name, the step's code (ServiceRegister).
        /// </summary>
        public VasOrderFlowProcessorFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public IVasOrderFlowProcessor CreateProcess(int step)
        {
            // The step number becomes the registration name: step 3 resolves the processor
            // registered as "3".
            return unity.Resolve<IVasOrderFlowProcessor>(step.ToString());
        }

        public IVasOrderCancelFlowProcessor CreateCancelProcess(int step)
        {
            // Same name lookup as CreateProcess, on the cancel interface.
            return unity.Resolve<IVasOrderCancelFlowProcessor>(step.ToString());
        }
    }
}
