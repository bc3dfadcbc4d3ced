using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.QuickSearch;

namespace SCM.WMS7.Service.LargeLanguageModel.Parse.QuickSearch;

/// <summary>
/// 构建大模型相应结果
/// </summary>
public interface IParseQuickSearchBuildResponse
{
    /// <summary>
    /// 构建方法
    /// </summary>
    /// <param name="response">返回结果</param>
    /// <param name="search">数据查询筛选</param>
    void BuildResponse(QueryModelQuickSearchMenuDTO response, List<ConditionItem> search);
}
