/*
 * Declares lookup, search, save and delete operations for validation-ot rules, their detail lines,
 * and their order and SKU filter views.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IValidationOtRuleService
    {
        /// <summary>
        /// Rule ids arrive as object arrays, which allows composite keys, and a single bool covers
        /// the whole batch.
        /// </summary>
        bool DeleteValidationOtRuleById(List<object[]> ValidationOtRuleIDs);

        bool DeleteValidationOtRuleDetail(List<ValidationOtRuleDetailQueryDTO> args);

        ValidationOtRuleEditDTO GetValidationOtRuleEditDTOById(string ValidationOtRuleId);
        /// <summary>
        /// A detail is fetched by passing a query row, not a key, so a row taken from
        /// GetValidationOtRuleDetailQueryDTOParam can be handed back as it is.
        /// </summary>
        ValidationOtRuleDetailEditDTO GetValidationOtRuleDetailEditDTOById(ValidationOtRuleDetailQueryDTO query);

        List<ValidationOtRuleQueryDTO> GetValidationOtRuleQueryDTOByParam(SearchParameters seachParameters);
        List<ValidationOtRuleDetailQueryDTO> GetValidationOtRuleDetailQueryDTOParam(SearchParameters seachParameters);

        List<ValidationOtRuleOrderFilterQueryDTO> GetValidationOtRuleOrderFilterQueryDTOParam(SearchParameters seachParameters);
        List<ValidationOtRuleSkuFilterQueryDTO> GetValidationOtRuleSkuFilterQueryDTOParam(SearchParameters seachParameters);

        bool SaveValidationOtRule(ValidationOtRuleEditDTO ValidationOtRuleDto);
        bool SaveValidationOtRuleDetail(ValidationOtRuleDetailEditDTO validationOtRuleDetailEditDTO);

    }
}
