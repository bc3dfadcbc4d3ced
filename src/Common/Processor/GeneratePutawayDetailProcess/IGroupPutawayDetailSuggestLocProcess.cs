/*
 * Groups putaway details under SuggestLocRequestDTO keys, so that each key maps to the details
 * that share that request.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess
{
    /// <summary>
    /// 完成上架明细细单分组L接口
    /// </summary>
    public interface IGroupPutawayDetailSuggestLocProcess
    {
        Dictionary<SuggestLocRequestDTO, List<putaway_detail>> Group(List<putaway_detail> data);
    }
}
