/*
 * Declares inventory count rules and their sort settings. It covers searching rules and rule
 * details, loading a rule for editing, saving and deleting rules, and returning the rule entity by
 * id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.ServiceModel;

namespace SCM.WMS7.Service.IService
{
    public interface IInvCountRuleService
    {

        /// <summary>
        /// Returns a string, unlike the bool from the difference-rule delete. Each key is an object
        /// array.
        /// </summary>
        string DeleteInvCountRuleById(List<object[]> InvCountRuleIDs);

        /// <summary>
        /// 盘点规则-编辑
        /// </summary>
        /// <param name="InvCountRuleId"></param>
        /// <returns></returns>
        InvCountRuleEditDTO GetInvCountRuleEditDTOById(string InvCountRuleId);


        /// <summary>
        /// 获取盘点规则列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<InvCountRuleQueryDTO> GetInvCountRuleQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// Searches rule detail rows separately from the rule list query.
        /// </summary>
        List<InvCountRuleDetailQueryDTO> GetInvCountRuleDetailQueryDTOByParam(SearchParameters args);


        /// <summary>
        /// Takes InvCountRuleDTO, not the InvCountRuleEditDTO that GetInvCountRuleEditDTOById
        /// returns.
        /// </summary>
        bool SaveInvCountRule(InvCountRuleDTO InvCountRuleDto);

        List<InvCountSortQueryDTO> SearchInvCountSort(SearchParameters search);
        /// <summary>
        /// Takes one object array as the key. DeleteInvCountScort takes a list of such arrays.
        /// </summary>
        InvCountSortEditDTO GetInvCountScortEdit(object[] search);
        bool SaveInvCountScort(InvCountSortEditDTO data);
        string DeleteInvCountScort(List<object[]> keyIds);
        /// <summary>
        /// Returns the inv_count_rule entity rather than a DTO.
        /// </summary>
        inv_count_rule Get(string invCountRuleId);
    }
}
