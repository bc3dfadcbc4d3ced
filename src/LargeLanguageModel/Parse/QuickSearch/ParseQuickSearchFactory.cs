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

    /// <summary>
    /// The response builder of the operation the model returned (the prompt asks for Create, Edit
    /// or Search); anything else is treated as a search.
    /// </summary>
    public IParseQuickSearchBuildResponse CreateInteract(string operation)
    {
        if (string.Equals(operation, "Create", StringComparison.OrdinalIgnoreCase) || string.Equals(operation, "Created", StringComparison.OrdinalIgnoreCase))
        {
            return workContext.Resolve<CreateParseQuickSearch>();
        }
        if (string.Equals(operation, "Edit", StringComparison.OrdinalIgnoreCase))
        {
            return workContext.Resolve<EditParseQuickSearch>();
        }
        return workContext.Resolve<SearchParseQuickSearch>();
    }
}
