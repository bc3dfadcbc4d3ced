/*
 * Declares one step that builds a quick-search menu response from a list of search condition
 * items.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.QuickSearch;
using System.Collections.Generic;

namespace SCM.WMS7.Service.LargeLanguageModel.Parse.QuickSearch
{
    public interface IParseQuickSearchBuildResponse
    {
        void BuildResponse(QueryModelQuickSearchMenuDTO response, List<ConditionItem> search);
    }
}
