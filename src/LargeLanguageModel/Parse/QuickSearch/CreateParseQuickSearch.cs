/*
 * Create jumps get only the controller name from the base builder; conditions are not applied.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.LargeLanguageModel.Parse.QuickSearch;

public class CreateParseQuickSearch : ParseQuickSearchBuildResponseBase
{
    public CreateParseQuickSearch(IWmsWorkContext wmsWorkContext) : base(wmsWorkContext)
    {
    }
}
