/*
 * Declares reading and maintenance of rules and their detail lines. A rule is addressed by its
 * string rule id alone, while a single detail line needs the rule id plus a decimal line id, as
 * GetDetail and DeleteDetail show. CreateDetail returns a decimal, the same type as that line id,
 * whereas Create returns nothing. DeleteDetail removes one line, and DeleteDetails takes only the
 * rule id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Search and SearchDetail filter by search parameters across all rules, while Get and
    /// GetDetails work from one rule id. Rule writes take a rule DTO and detail writes take a
    /// detail DTO, so the header and its lines are saved through separate calls.
    /// </summary>
    public interface IABCRuleService
    {
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<abc_rule> Search(SearchParameters searchParameters);

        /// <summary>
        /// 按条件查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<abc_rule_detail> SearchDetail(SearchParameters searchParameters);

        /// <summary>
        /// 查询单个规则
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        abc_rule Get(string ruleId);

        /// <summary>
        /// 按规则ID查询明细
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        List<abc_rule_detail> GetDetails(string ruleId);

        /// <summary>
        /// 查询单个明细
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        abc_rule_detail GetDetail(string ruleId, decimal lineId);

        /// <summary>
        /// 创建规则
        /// </summary>
        /// <param name="rule"></param>
        void Create(ABCRuleEditDTO rule);

        /// <summary>
        /// 编辑规则
        /// </summary>
        /// <param name="rule"></param>
        void Edit(ABCRuleEditDTO rule);

        /// <summary>
        /// 删除规则
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        void Delete(string ruleId);

        /// <summary>
        /// 创建明细
        /// </summary>
        /// <param name="ruleDetail"></param>
        decimal CreateDetail(ABCRuleDetailEditDTO ruleDetail);

        /// <summary>
        /// 编辑明细
        /// </summary>
        /// <param name="ruleDetail"></param>
        /// <returns></returns>
        void EditDetail(ABCRuleDetailEditDTO ruleDetail);

        /// <summary>
        /// 删除规则详情
        /// </summary>
        /// <param name="ruleId"></param>
        void DeleteDetails(string ruleId);

        /// <summary>
        /// 删除明细
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        void DeleteDetail(string ruleId, decimal lineId);
    }
}
