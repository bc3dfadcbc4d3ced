/*
 * Declares an allocation strategy that can be given an IAllocateInvLimit. Calculator then returns
 * results keyed by distribution info for one ProductDateInvData range, and it takes no SKU id.
 */
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateInvLimit;
using SCM.WMS7.Service.Outbound.Wave;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Strategy
{
    public interface IAllocateProcessStrategy
    {
        /// <summary>
        /// The limit is injected through a setter rather than passed to Calculator.
        /// </summary>
        void SetInvLimit(IAllocateInvLimit invLimit);

        Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> Calculator(ProductDateInvData rangeData, List<WaveOrderDistributeInfo> data);
    }
}
