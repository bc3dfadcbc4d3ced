/*
 * Declares the allocation rule service. It loads and saves rules and rule details as edit DTOs and
 * queries them as query DTOs or models. It lists order and sku filters, searches allocation
 * strategies, and deletes rules or details.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IAllocateRuleService
    {
        /// <summary>
        /// Takes a list of object arrays rather than string ids and reports the outcome as a bool.
        /// </summary>
        bool DeleteAllocateRuleById(List<object[]> AllocateRuleIDs);

        /// <summary>
        /// Identifies details with query DTOs instead of ids.
        /// </summary>
        bool DeleteAllocateRuleDetail(List<AllocateRuleDetailQueryDTO> query);

        AllocateRuleEditDTO GetAllocateRuleEditDTOById(string AllocateRuleId);

        AllocateRuleDetailEditDTO GetAllocateRuleDetailEditDTOById(AllocateRuleDetailQueryDTO query);

        List<allocate_strategy> SearchAllocateStrategy(SearchParameters seachParameters);

        List<AllocateRuleQueryDTO> GetAllocateRuleQueryDTOByParam(SearchParameters seachParameters);

        List<AllocateRuleDetailQueryDTO> GetAllocateRuleDetailQueryDTOParam(SearchParameters args);

        /// <summary>
        /// Takes one rule id, while the Param variant takes search parameters.
        /// </summary>
        List<AllocateRuleOrderFilterQueryDTO> GetAllocateRuleOrderFilters(string allocateRuleId);

        List<AllocateRuleOrderFilterQueryDTO> GetAllocateRuleOrderFilterQueryDTOParam(SearchParameters args);

        List<AllocateRuleSkuFilterQueryDTO> GetAllocateRuleSkuFilterQueryDTOParam(SearchParameters args);

        /// <summary>
        /// Both save methods report the outcome as a bool.
        /// </summary>
        bool SaveAllocateRule(AllocateRuleEditDTO AllocateRuleDto);

        bool SaveAllocateRuleDetail(AllocateRuleDetailEditDTO DetailDto);

        /// <summary>
        /// SearchAllocateStrateg has the same signature and return type as SearchAllocateStrategy.
        /// </summary>
        List<allocate_strategy> SearchAllocateStrateg(SearchParameters search);

        List<allocate_rule> Search(SearchParameters searchParameters);

        List<allocate_rule_detail> SearchDetail(SearchParameters searchParameters);
    }
}
