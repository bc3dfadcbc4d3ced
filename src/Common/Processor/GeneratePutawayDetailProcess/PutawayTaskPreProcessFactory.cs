/*
 * Lets callers run several checks over the detail-to-suggestion map as one IRequestProcessor.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess
{
    public class PutawayTaskPreProcessFactory
    {
        private Quantum.Framework.IWmsWorkContext unity;

        public PutawayTaskPreProcessFactory(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>The given pre-processes run in order as one (CompositePutawayTaskPreProcess).</summary>
        public IRequestProcessor<Dictionary<putaway_detail, SuggectLocResponseDTO>> Composite(params IRequestProcessor<Dictionary<putaway_detail, SuggectLocResponseDTO>>[] processors)
        {
            var composite = new CompositePutawayTaskPreProcess();
            // Called with no arguments, Composite returns an empty composite whose Exceute does
            // nothing.
            foreach (var processor in processors)
            {
                composite.Add(processor);
            }
            return composite;
        }
    }
}
