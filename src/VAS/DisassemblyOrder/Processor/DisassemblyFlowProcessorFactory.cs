using Quantum.Framework;
using System;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    /// <summary>
    /// 拆卸单处理器工厂
    /// </summary>
    public class DisassemblyFlowProcessorFactory : IDisassemblyFlowProcessorFactory
    {
        /// <summary>
        /// 工作上下文
        /// </summary>
        private IWmsWorkContext unity;

        /// <summary>
        /// The processors are registered by name, the step's code (ServiceRegister).
        /// </summary>
        public DisassemblyFlowProcessorFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public IDisassemblyFlowProcessor CreateProcess(int step)
        {
            return unity.Resolve<IDisassemblyFlowProcessor>(step.ToString());
        }

        public IDisassemblyCancelFlowProcessor CreateCancelProcess(int step)
        {
            return unity.Resolve<IDisassemblyCancelFlowProcessor>(step.ToString());
        }
    }
}
