/*
 * Declares reading and saving of allocation rules, their detail lines, order filters and sku
 * filters, plus strategy searches. Reads come either as DTO lists built from search parameters or
 * as a single edit DTO fetched by rule id or by a detail query DTO. Saves and deletes report
 * success as a bool.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 库存分配规则服务
    /// </summary>
    public interface IAllocateRuleService
    {

        #region 增,改,删
        #region 删 
        /// <summary>
        /// Each list entry is an object array rather than a plain id string.
        /// </summary>
        bool DeleteAllocateRuleById(List<object[]> AllocateRuleIDs);
        /// <summary>
        /// Takes the same query DTO type that GetAllocateRuleDetailQueryDTOParam returns, so rows
        /// from a search can be passed back for deletion.
        /// </summary>
        bool DeleteAllocateRuleDetail(List<AllocateRuleDetailQueryDTO> query);
        #endregion
        #endregion

        #region 查
        AllocateRuleEditDTO GetAllocateRuleEditDTOById(string AllocateRuleId);
        AllocateRuleDetailEditDTO GetAllocateRuleDetailEditDTOById(AllocateRuleDetailQueryDTO query);

        List<allocate_strategy> SearchAllocateStrategy(SearchParameters seachParameters);
        #endregion

        List<AllocateRuleQueryDTO> GetAllocateRuleQueryDTOByParam(SearchParameters seachParameters);
        List<AllocateRuleDetailQueryDTO> GetAllocateRuleDetailQueryDTOParam(SearchParameters args);

        /// <summary>
        /// Lists the order filters for one rule id; the Param variant below selects them by search
        /// parameters instead.
        /// </summary>
        List<AllocateRuleOrderFilterQueryDTO> GetAllocateRuleOrderFilters(string allocateRuleId);
        List<AllocateRuleOrderFilterQueryDTO> GetAllocateRuleOrderFilterQueryDTOParam(SearchParameters args);

        List<AllocateRuleSkuFilterQueryDTO> GetAllocateRuleSkuFilterQueryDTOParam(SearchParameters args);

        bool SaveAllocateRule(AllocateRuleEditDTO AllocateRuleDto);
        bool SaveAllocateRuleDetail(AllocateRuleDetailEditDTO DetailDto);

        /// <summary>
        /// 分配策略查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<allocate_strategy> SearchAllocateStrateg(SearchParameters search);

        /// <summary>
        /// 分配规则查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<allocate_rule> Search(SearchParameters searchParameters);

        /// <summary>
        /// 分配规则（明细）查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<allocate_rule_detail> SearchDetail(SearchParameters searchParameters);
    }
}
