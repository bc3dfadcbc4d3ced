/*
 * Declares maintenance of count rules and count sort settings, each with search, edit DTO lookup,
 * save and delete, plus loading a raw inv_count_rule entity.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IInvCountRuleService
    {
        /// <summary>
        /// Returns a string rather than the bool the save methods return, and takes each key as an
        /// object array.
        /// </summary>
        string DeleteInvCountRuleById(List<object[]> InvCountRuleIDs);
        InvCountRuleEditDTO GetInvCountRuleEditDTOById(string InvCountRuleId);
        List<InvCountRuleQueryDTO> GetInvCountRuleQueryDTOByParam(SearchParameters seachParameters);
        List<InvCountRuleDetailQueryDTO> GetInvCountRuleDetailQueryDTOByParam(SearchParameters args);
        bool SaveInvCountRule(InvCountRuleDTO InvCountRuleDto);
        List<InvCountSortQueryDTO> SearchInvCountSort(SearchParameters search);
        /// <summary>
        /// The sort edit DTO is looked up by an object array key, the same key form
        /// DeleteInvCountScort takes in its list.
        /// </summary>
        InvCountSortEditDTO GetInvCountScortEdit(object[] search);
        bool SaveInvCountScort(InvCountSortEditDTO data);
        string DeleteInvCountScort(List<object[]> keyIds);
        inv_count_rule Get(string invCountRuleId);
    }
}
