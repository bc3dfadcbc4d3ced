/*
 * Turns a user message into a quick-search menu query result.
 */
using SCM.WMS7.DTO.Api.QuickSearch;

namespace SCM.WMS7.Service.LargeLanguageModel;

//大模型处理器
public interface ILargeLanguageModelProcessor
{
    QueryModelQuickSearchMenuDTO QuickSeach(string msg);
}
