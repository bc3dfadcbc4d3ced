/*
 * Declares members for decomposing-in rules and their detail rows: searches return query DTOs,
 * single reads return edit DTOs, and saves and deletes take edit or query DTOs.
 */
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.IService
{
    //收货拆箱规则
    public interface IDecomposingInRuleService
    {
        List<DecomposingInRuleQueryDTO> GetDecomposingRuleQueryDTOByParam(SearchParameters searchParameters);

        DecomposingInRuleEditDTO GetDecomposingRuleEditDTOById(string decomposingInRuleID);

        bool SaveDecomposingRule(DecomposingInRuleEditDTO decomposingRule);

        List<DecomposingInRuleDetailQueryDTO> GetDetailQueryModeList(SearchParameters searchParameters);

        /// <summary>
        /// Takes an edit DTO as the lookup argument and returns the same type, so the key travels
        /// inside the DTO.
        /// </summary>
        DecomposingInRuleDetailEditDTO GetDecomposingInRuleDetailEditDTOById(DecomposingInRuleDetailEditDTO detail);

        bool DeleteDecomposingInRuleById(List<string> decomposingInRuleIDs);

        /// <summary>
        /// Returns a list of strings, whereas DeleteDecomposingInRuleById reports only a bool.
        /// </summary>
        List<string> DeleteDecomposingInRuleDetail(List<DecomposingInRuleDetailQueryDTO> list);

        bool SaveDecomposingInRuleDetail(DecomposingInRuleDetailEditDTO dto);

    }
}
