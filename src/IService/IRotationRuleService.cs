/*
 * Declares rotation-rule maintenance at three levels: rules, rule details and rule groups. Each
 * level has queries, saves and deletes. There are also group inventory filters and a conversion of
 * rule details into SQL text.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IRotationRuleService
    {
        /// <summary>
        /// Rule deletion and rule save report a bool, while detail deletion and detail save return
        /// a string.
        /// </summary>
        bool DeleteRotationRuleById(List<string> RotationRuleIDs);

        string DeleteRotationRuleDetail(List<RotationRuleDetailQueryDTO> queryList);

        RotationRuleEditDTO GetRotationRuleEditDTOById(string RotationRuleId);

        /// <summary>
        /// Detail lookup takes a whole query row instead of an id, so the key comes from a row the
        /// caller already holds.
        /// </summary>
        RotationRuleDetailEditDTO GetRotationRuleDetailEditDTOById(RotationRuleDetailQueryDTO rotationRuleDetailQueryDTO);

        List<RotationRuleQueryDTO> GetRotationRuleQueryDTOByParam(SearchParameters seachParameters);

        List<RotationRuleDetailQueryDTO> GetRotationRuleDetailQueryDTOByParam(SearchParameters seachParameters);

        bool SaveRotationRule(RotationRuleEditDTO RotationRuleDto);

        string SaveRotationRuleDetail(RotationRuleDetailEditDTO args);

        /// <summary>
        /// 获取周转规则组列表数据
        /// </summary>
        /// <returns></returns>
        List<RotationRuleGroupQueryDTO> GetRotationRuleGroup(SearchParameters seachParameters);
        /// <summary>
        /// 创建周转规则组
        /// </summary>
        /// <param name="groupDto">周转规则组对象</param>
        /// <returns></returns>
        void CreateRotationRuleGroup(RotationRuleGroupEditDTO groupDto);
        /// <summary>
        /// 编辑周转规则组
        /// </summary>
        /// <param name="groupDto">周转规则组对象</param>
        /// <returns></returns>
        void EditRotationRuleGroup(RotationRuleGroupEditDTO groupDto);
        /// <summary>
        /// 删除周转规则组
        /// </summary>
        /// <param name="groups">周转规则组列表</param>
        /// <returns></returns>
        void DeleteRotationRuleGroup(List<RotationRuleGroupQueryDTO> groups);

        /// <summary>
        /// Writes its output through two ref strings, a table fragment and an ORDER BY fragment.
        /// ref requires callers to pass definitely assigned variables, and the method may both read
        /// and replace what they hold.
        /// </summary>
        void ConvertRotatioinTable(List<rotation_rule_detail> rotationRuleDetails, ref string tableSql, ref string orderBySql);

        List<RotationRuleGroupInvFilterQueryDTO> GetGroupInvFilters(SearchParameters seachParameters);

        /// <summary>
        /// Returns raw rotation_rule entities rather than DTOs.
        /// </summary>
        List<SCM.WMS7.Model.Models.rotation_rule> Search(SearchParameters searchParameters);
    }
}
