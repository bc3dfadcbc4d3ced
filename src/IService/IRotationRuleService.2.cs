/*
 * Declares maintenance of rotation rules, their detail lines and rule groups, with a search for
 * each plus one for group inventory filters.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface IRotationRuleService
    {
        bool DeleteRotationRuleById(List<string> RotationRuleIDs);
        /// <summary>
        /// Detail delete and save return a string, while rule-level delete and save return bool.
        /// </summary>
        string DeleteRotationRuleDetail(List<RotationRuleDetailQueryDTO> queryList);
        RotationRuleEditDTO GetRotationRuleEditDTOById(string RotationRuleId);
        RotationRuleDetailEditDTO GetRotationRuleDetailEditDTOById(RotationRuleDetailQueryDTO rotationRuleDetailQueryDTO);
        List<RotationRuleQueryDTO> GetRotationRuleQueryDTOByParam(SearchParameters seachParameters);
        List<RotationRuleDetailQueryDTO> GetRotationRuleDetailQueryDTOByParam(SearchParameters seachParameters);
        bool SaveRotationRule(RotationRuleEditDTO RotationRuleDto);
        string SaveRotationRuleDetail(RotationRuleDetailEditDTO args);
        List<RotationRuleGroupQueryDTO> GetRotationRuleGroup(SearchParameters seachParameters);
        void CreateRotationRuleGroup(RotationRuleGroupEditDTO groupDto);
        void EditRotationRuleGroup(RotationRuleGroupEditDTO groupDto);
        void DeleteRotationRuleGroup(List<RotationRuleGroupQueryDTO> groups);
        /// <summary>
        /// Returns void, so the SQL fragments it builds reach the caller only through tableSql and
        /// orderBySql; being ref, both must be assigned before the call.
        /// </summary>
        void ConvertRotatioinTable(List<rotation_rule_detail> rotationRuleDetails, ref string tableSql, ref string orderBySql);
        List<RotationRuleGroupInvFilterQueryDTO> GetGroupInvFilters(SearchParameters seachParameters);
        List<rotation_rule> Search(SearchParameters searchParameters);
    }
}
