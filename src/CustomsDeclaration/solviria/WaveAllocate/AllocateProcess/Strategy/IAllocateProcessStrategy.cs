/*
 * Receives an IAllocateInvLimit through SetInvLimit. Calculator matches a range of
 * ProductDateInvData to distribution infos and gives one result per info key.
 */
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateInvLimit;
using SCM.WMS7.Service.Outbound.Wave;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Strategy
{
    /// <summary>
    /// 先进先出
    /// </summary>
    public interface IAllocateProcessStrategy
    {
        void SetInvLimit(IAllocateInvLimit invLimit);
        Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> Calculator(ProductDateInvData rangeData, List<WaveOrderDistributeInfo> data);
    }
}
