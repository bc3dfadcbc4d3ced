/*
 * Declares allocation for one SKU over inventory grouped as ProductDateInvData. It returns one
 * allocation result keyed by each order distribution info.
 */
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.Outbound.Wave;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Processor
{
    public interface IAllocateProcessor
    {
        Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> CalcAllocateDatas(string skuId, ProductDateInvData skuProductDateInvs, List<WaveOrderDistributeInfo> data);
    }
}
