/*
 * Builds a search jump. After the controller name is set, any conditions are mapped onto the
 * fields of the module's query model type; with no conditions, Search is left as it was.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.LargeLanguageModel.Parse.QuickSearch;

public class SearchParseQuickSearch : ParseQuickSearchBuildResponseBase
{
    public SearchParseQuickSearch(IWmsWorkContext wmsWorkContext) : base(wmsWorkContext)
    {
    }

    public override void BuildResponse(DTO.Api.QuickSearch.QueryModelQuickSearchMenuDTO response, List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem> search)
    {
        base.BuildResponse(response, search);
        var moduleData = response.Module;
        if (search.Count == 0)
        {
            return;
        }

        // Uses the query model type here, where the edit builder uses the model type.
        var dtoType = this.process.GetDtoQueryModelType(moduleData.MenuID);
        CheckDTOTypeExist(dtoType, moduleData.MenuID);
        var condition = ParseCondition(moduleData.MenuName, dtoType, search);
        response.Search = condition;
    }
}
