using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Stockup rule contract; deletion takes composite key arrays, one object array per rule.
    /// </summary>
    public interface IStockupRuleService
    {
        /// <summary>
        /// 删除连配方基于搜索条件对象DTO
        /// </summary>
        /// <param name="StockupRuleIDs"></param>
        /// <returns></returns>
        bool DeleteStockupRuleById(List<object[]> StockupRuleIDs);

        /// <summary>
        /// 获取连配方基于搜索条件对象DTO
        /// </summary>
        /// <param name="StockupRuleId"></param>
        /// <returns></returns>
        StockupRuleEditDTO GetStockupRuleEditDTOById(string StockupRuleId);

        /// <summary>
        /// 获取连配方基于搜索条件对象DTO列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<StockupRuleQueryDTO> GetStockupRuleQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 获取连配方详情基于搜索条件对象DTO列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<StockupRuleDetailEditDTO> GetStockupRuleDetailEditDTOParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存连配方基于搜索条件对象DTO
        /// </summary>
        /// <param name="StockupRuleDto"></param>
        /// <returns></returns>
        bool SaveStockupRule(StockupRuleEditDTO StockupRuleDto);

        /// <summary>
        /// 获取连配方筛选列表基于连配方ID
        /// </summary>
        /// <param name="stockupRuleId"></param>
        /// <returns></returns>
        List<stockup_rule_detail> GetTrackFiltersDetails(string stockupRuleId);

        /// <summary>
        /// Returns the entity rather than the edit DTO that GetStockupRuleEditDTOById returns.
        /// </summary>
        stockup_rule GetStockupRuleById(string StockupRuleId);

        /// <summary>
        /// 搜索连配合
        /// </summary>
        /// <returns></returns>
        List<stockup_rule> Search(SearchParameters searchParameters);
    }
}
