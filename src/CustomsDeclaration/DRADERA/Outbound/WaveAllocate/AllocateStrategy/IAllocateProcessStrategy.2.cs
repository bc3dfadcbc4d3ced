/*
 * Declares an allocation strategy. Calculator runs over inventory rows and order distribution
 * infos, and CurrResult exposes the results keyed by distribution info.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.Outbound.Wave;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.Dradera.Outbound.WaveAllocate.AllocateStrategy
{
    public interface IAllocateProcessStrategy
    {
        void Calculator(List<vinventory> invDatas, List<WaveOrderDistributeInfo> data);

        Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> CurrResult { get; }
    }
}
