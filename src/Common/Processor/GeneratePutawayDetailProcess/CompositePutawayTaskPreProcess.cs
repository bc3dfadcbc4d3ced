/*
 * Combines putaway pre-processes into one. Exceute hands the same detail-to-suggestion map to each
 * added processor in the order added, so each sees changes made by earlier ones, and an exception
 * stops the rest.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess
{
    public class CompositePutawayTaskPreProcess: IRequestProcessor<Dictionary<putaway_detail, SuggectLocResponseDTO>>
    {
        private List<IRequestProcessor<Dictionary<putaway_detail, SuggectLocResponseDTO>>> processors;

        public CompositePutawayTaskPreProcess()
        {
            processors = new List<IRequestProcessor<Dictionary<putaway_detail, SuggectLocResponseDTO>>>();
        }

        public void Add(IRequestProcessor<Dictionary<putaway_detail, SuggectLocResponseDTO>> processor)
        {
            processors.Add(processor);
        }

        public void Exceute(Dictionary<putaway_detail, SuggectLocResponseDTO> data)
        {
            // With nothing added, Exceute does nothing.
            foreach (var p in processors)
            {
                p.Exceute(data);
            }
        }
    }
}
