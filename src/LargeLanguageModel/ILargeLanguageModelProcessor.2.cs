/*
 * Declares one method that turns a message string into a quick-search menu query result.
 */
using SCM.WMS7.DTO.Api.QuickSearch;

namespace SCM.WMS7.Service.LargeLanguageModel
{
    public interface ILargeLanguageModelProcessor
    {
        QueryModelQuickSearchMenuDTO QuickSeach(string msg);
    }
}
