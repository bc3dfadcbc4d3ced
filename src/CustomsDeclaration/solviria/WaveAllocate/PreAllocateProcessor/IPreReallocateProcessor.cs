/*
 * Contract for a step that takes allocation results and area ids and returns a reworked result
 * list.
 */
using System.Collections.Generic;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.PreAllocateProcessor
{
    public interface IPreReallocateProcessor
    {
        List<AllocateProcessResult> Reallocate(List<string> areaIds, List<AllocateProcessResult> results);
    }
}
