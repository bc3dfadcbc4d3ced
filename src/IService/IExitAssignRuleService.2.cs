/*
 * Declares exit assign rules and their detail strategy rows, with search, get, create, edit and
 * delete at both levels. Rules are keyed by ruleId and detail rows by guid. Detail rows can also
 * be fetched or deleted together by ruleId.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface IExitAssignRuleService
    {
        #region 出库分单规则

        List<exit_assign_rule> Search(SearchParameters search);
        List<exit_assign_rule_detail> SearchDetail(SearchParameters search);
        exit_assign_rule Get(string ruleId);
        /// <summary>
        /// Create and Edit on a rule return nothing, whereas CreateDetail returns a string.
        /// </summary>
        void Create(ExitAssignRuleEditDTO editDto);
        void Edit(ExitAssignRuleEditDTO editDto);

        #endregion

        #region 出库分单策略

        exit_assign_rule_detail GetDetail(string guid);
        List<exit_assign_rule_detail> GetDetails(string ruleId);
        string CreateDetail(ExitAssignRuleDetailEditDTO editDto);
        void EditDetail(ExitAssignRuleDetailEditDTO editDto);

        /// <summary>
        /// 删除出库分单规则
        /// </summary>
        /// <param name="ruleId"></param>
        void Delete(string ruleId);

        /// <summary>
        /// 根据GUID删除出库分单策略记录
        /// </summary>
        /// <param name="guid"></param>
        void DeleteDetail(string guid);

        /// <summary>
        /// 根据单头ID删除出库分单策略记录
        /// </summary>
        /// <param name="ruleId"></param>
        void DeleteDetails(string ruleId);

        #endregion
    }
}
