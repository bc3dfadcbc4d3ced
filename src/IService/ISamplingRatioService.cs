/*
 * Declares sampling-ratio maintenance: query, fetch by id, save, batch delete returning SyncResult
 * rows, and import.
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
        List<SyncResult> Delete(List<string> idList);

        /// <summary>
        /// Import takes query DTOs rather than edit DTOs and returns untyped objects.
        /// </summary>
        List<object> SaveImport(List<SamplingRatioQueryDTO> samplingRatioList);
    }
}
