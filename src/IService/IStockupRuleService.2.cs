using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// DeleteStockupRuleById takes a list of object arrays rather than plain ids.
    /// GetStockupRuleEditDTOById and GetStockupRuleById take a single string id. A caller switching
    /// between delete and lookup has to build the key in both shapes.
    /// </summary>
    public interface IStockupRuleService
    {

        /// <summary>
        /// 根据ID删除数据
        /// </summary>
        /// <param name="StockupRuleIDs"></param>
        /// <returns></returns>
        bool DeleteStockupRuleById(List<object[]> StockupRuleIDs);

        /// <summary>
        /// 根据ID获取数据
        /// </summary>
        /// <param name="StockupRuleId"></param>
        /// <returns></returns>
        StockupRuleEditDTO GetStockupRuleEditDTOById(string StockupRuleId);

        /// <summary>
        /// 根据查询条件查询商品拔出规则数据
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<StockupRuleQueryDTO> GetStockupRuleQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 根据查询条件查询商品拔出规则明细数据
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<StockupRuleDetailEditDTO> GetStockupRuleDetailEditDTOParam(SearchParameters seachParameters);

        /// <summary>
        /// 增加或修改数据
        /// </summary>
        /// <param name="StockupRuleDto"></param>
        /// <returns></returns>
        bool SaveStockupRule(StockupRuleEditDTO StockupRuleDto);

        /// <summary>
        /// 获取追踪条件明细
        /// </summary>
        /// <param name="stockupRuleId"></param>
        /// <returns></returns>
        List<stockup_rule_detail> GetTrackFiltersDetails(string stockupRuleId);

        /// <summary>
        /// 根据Id获取拨出规则实体信息
        /// </summary>
        /// <param name="StockupRuleId">Id</param>
        /// <returns></returns>
        stockup_rule GetStockupRuleById(string StockupRuleId);

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<stockup_rule> Search(SearchParameters searchParameters);
    }
}
