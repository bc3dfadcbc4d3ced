/*
 * Declares delete, load, search and save for review packing rules, plus generic effect and
 * constraint filter lists. SetRuleID takes one rule id, while GetReviewPackingRuleEditData takes
 * none.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IReviewPackingRuleService
    {
        /// <summary>
        /// Each id is an object array, so one key may hold several values.
        /// </summary>
        bool DeleteReviewPackingRuleById(List<object[]> ReviewPackingRuleIDs);
        ReviewPackingRuleEditDTO GetReviewPackingRuleEditData();
        List<ReviewPackingRuleQueryDTO> GetReviewPackingRuleQueryDTOByParam(SearchParameters seachParameters);
        /// <summary>
        /// Both filter getters are generic, so the caller chooses the element type T.
        /// </summary>
        List<T> GetReviewPackingEffectFilters<T>();
        List<T> GetReviewPackingConstraintFilters<T>();
        bool SaveRuleData(ReviewPackingRuleEditDTO ReviewPackingRuleDto);
        void SetRuleID(string ruleid);
    }
}
