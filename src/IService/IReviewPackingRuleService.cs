/*
 * Declares review-packing rule maintenance: query, edit data, save, delete, and two generic filter
 * lists.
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
        /// Each rule key is passed as an object array, not a single string.
        /// </summary>
        bool DeleteReviewPackingRuleById(List<object[]> ReviewPackingRuleIDs);

        /// <summary>
        /// Takes no rule id, so it can only work from state held by the implementation; SetRuleID
        /// is the member here that can set it.
        /// </summary>
        ReviewPackingRuleEditDTO GetReviewPackingRuleEditData();

        List<ReviewPackingRuleQueryDTO> GetReviewPackingRuleQueryDTOByParam(SearchParameters seachParameters);
        /// <summary>
        /// The filter getters are generic, so the caller chooses the element type T.
        /// </summary>
        List<T> GetReviewPackingEffectFilters<T>();

        List<T> GetReviewPackingConstraintFilters<T>();


        bool SaveRuleData(ReviewPackingRuleEditDTO ReviewPackingRuleDto);

        void SetRuleID(string ruleid);
    }
}
