using Quantum.Framework;
using SCM.WMS7.Model.StaticDatas;
using SCM.WMS7.Service.QuickSearch.Menu;

namespace SCM.WMS7.Service.LargeLanguageModel.Parse.QuickSearch;

/// <summary>
/// Supplies the response builder for each operation, bound to the current work context.
/// </summary>
public class ParseQuickSearchFactory
{
    private IWmsWorkContext workContext;

    public ParseQuickSearchFactory(IWmsWorkContext workContext)
    {
        this.workContext = workContext;
    }
}
