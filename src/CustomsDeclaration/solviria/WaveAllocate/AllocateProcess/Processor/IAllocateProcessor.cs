/*
 * For one SKU, matches ProductDateInvData to wave distribution infos. It returns one
 * AllocateProcessResult per WaveOrderDistributeInfo key.
 */
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.Outbound.Wave;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Processor
{
    /// <summary>
    /// 数据配对
    /// </summary>
    public interface IAllocateProcessor
    {
        Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> CalcAllocateDatas(string skuId, ProductDateInvData skuProductDateInvs, List<WaveOrderDistributeInfo> data);
    }
}
