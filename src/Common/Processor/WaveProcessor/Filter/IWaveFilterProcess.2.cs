/*
 * Filters wave preview groups keyed by string and returns nothing.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.Filter
{
    public interface IWaveFilterProcess
    {
        void Filter(Dictionary<string, List<WavePreViewDTO>> waveGrps);
    }
}
