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
    /// Holds the work context only and creates nothing itself.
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

    }
}
