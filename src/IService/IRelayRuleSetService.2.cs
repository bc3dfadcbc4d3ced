/*
 * Declares management of relay rule set headers and their detail lines: searching both, and
 * fetching, creating, editing and deleting each, with single details keyed by guid.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 中转规则设置
    /// </summary>
    public interface IRelayRuleSetService
    {
        /// <summary>
        /// 查询中转规则设置
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<relay_rule_set> Search(SearchParameters search);
        /// <summary>
        /// 查询中转规则设置明细
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<relay_rule_set_detail> SearchDetail(SearchParameters search);
        /// <summary>
        /// Headers are addressed by a rule id and details by a guid; GetDetails and DeleteDetails
        /// reach all details of one rule id.
        /// </summary>
        relay_rule_set Get(string ruleId);
        void Create(RelayRuleSetEditDTO editDto);
        void Edit(RelayRuleSetEditDTO editDto);
        relay_rule_set_detail GetDetail(string guid);
        /// <summary>
        /// 获取中转规则设置明细
        /// </summary>
        /// <param name="ruleId">中转设置规则Id</param>
        /// <returns></returns>
        List<relay_rule_set_detail> GetDetails(string ruleId);
        /// <summary>
        /// Unlike Create, CreateDetail returns a string to the caller.
        /// </summary>
        string CreateDetail(RelayRuleSetDetailEditDTO editDto);
        void EditDetail(RelayRuleSetDetailEditDTO editDto);
        /// <summary>
        /// Delete and DeleteDetail each take a single id rather than a list.
        /// </summary>
        void Delete(string ruleId);
        void DeleteDetail(string guid);
        /// <summary>
        /// 删除中转规则设置明细
        /// </summary>
        /// <param name="ruleId">中转设置规则Id</param>
        void DeleteDetails(string ruleId);
    }
}
