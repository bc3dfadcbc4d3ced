/*
 * Groups putaway details into lists, each group keyed by a SuggestLocRequestDTO.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess
{
    public interface IGroupPutawayDetailSuggestLocProcess
    {
        Dictionary<SuggestLocRequestDTO, List<putaway_detail>> Group(List<putaway_detail> data);
    }
}
