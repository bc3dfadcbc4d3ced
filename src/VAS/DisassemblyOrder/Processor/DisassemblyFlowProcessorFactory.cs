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
        /// Holds the work context only; no creation method is defined on this factory here.
        /// </summary>
        public DisassemblyFlowProcessorFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
    }
}
