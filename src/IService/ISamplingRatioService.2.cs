/*
 * Declares list query, fetch by id, save, delete and import for sampling ratios.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISamplingRatioService
    {
        List<SamplingRatioQueryDTO> GetQueryModeList(SearchParameters parameters);

        SamplingRatioEditDTO GetById(string id);

        string Save(SamplingRatioEditDTO itemDto);

        /// <summary>
        /// Delete returns a list of SyncResult, and import returns an untyped object list.
        /// </summary>
        List<SyncResult> Delete(List<string> idList);
        List<object> SaveImport(List<SamplingRatioQueryDTO> samplingRatioList);
    }
}
