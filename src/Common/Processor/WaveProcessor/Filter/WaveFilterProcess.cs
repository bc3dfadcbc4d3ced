/*
 * Implements the wave filter step as a no-op: Filter returns without reading or changing the
 * grouped wave previews.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.Filter
{
    public class WaveFilterProcess : IWaveFilterProcess
    {
        private CrudRepositoryBase repo;

        private IWmsWorkContext unity;

        public void Filter(Dictionary<string, List<WavePreViewDTO>> waveGrps)
        {
        }
    }
}
