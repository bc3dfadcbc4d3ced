/*
 * Declares lookup, search, save and delete operations for validation-in rules, their detail lines,
 * and their order, SKU and rdh filter views. A rule is read by a string id, while every list comes
 * back from a SearchParameters query.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IValidationInRuleService
    {
        /// <summary>
        /// Each id is an object array, so a rule can be named by a composite key, and one bool
        /// reports the outcome for the whole list.
        /// </summary>
        bool DeleteValidationInRuleById(List<object[]> ValidationInRuleIDs);

        ValidationInRuleEditDTO GetValidationInRuleEditDTOById(string ValidationInRuleId);
        /// <summary>
        /// The params array lets callers pass the parts of a detail key as separate arguments.
        /// </summary>
        ValidationInRuleDetailEditDTO GetValidationInRuleDetailEditDTOById(params object[] ValidationInRuleId);

        List<ValidationInRuleQueryDTO> GetValidationInRuleQueryDTOByParam(SearchParameters seachParameters);
        List<ValidationInRuleDetailEditDTO> GetValidationInRuleDetailEditDTOByParam(SearchParameters seachParameters);
        List<ValidationInRuleDetailQueryDTO> GetValidationInRuleDetailQueryDTOByParam(SearchParameters seachParameters);

        List<ValidationInRuleOrderFilterQueryDTO> GetValidationInRuleOrderFilterQueryByParam(SearchParameters seachParameters);
        List<ValidationInRuleSkuFilterQueryDTO> GetValidationInRuleSkuFilterQueryByParam(SearchParameters seachParameters);
        List<ValidationInRulerdhFilterQueryDTO> GetValidationInRulerdhFilterQueryByParam(SearchParameters seachParameters);

        bool SaveValidationInRule(ValidationInRuleEditDTO ValidationInRuleDto);
        bool SaveValidationInRuleDetail(ValidationInRuleDetailEditDTO args);

        /// <summary>
        /// Details are deleted by passing query rows rather than keys.
        /// </summary>
        bool DeleteValidationInRuleDetail(List<ValidationInRuleDetailQueryDTO> validationList);

    }
}
