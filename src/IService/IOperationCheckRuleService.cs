using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for operation check rules. Each rule is a header with detail lines keyed by rule ID
    /// plus line ID, and each line carries its own role list, user list and order filters. Detail
    /// deletion takes line IDs as one string, while the role and user methods take a decimal line
    /// ID and a string of role or user IDs. The list shapes differ in the same way, so callers must
    /// follow the form each method declares. GetDetails returns entity rows rather than DTOs,
    /// unlike GetDetail.
    /// </summary>
    public interface IOperationCheckRuleService
    {
        /// <summary>
        /// 作业规则查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<OperationCheckRuleQueryDTO> Search(SearchParameters searchParameters);

        /// <summary>
        /// 作业规则明细查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<OperationCheckRuleDetailQueryDTO> SearchDetail(SearchParameters searchParameters);

        /// <summary>
        /// 获取作业检查规则
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        OperationCheckRuleEditDTO Get(string ruleId);

        /// <summary>
        /// 获取作业检查规则明细信息
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        OperationCheckRuleDetailEditDTO GetDetail(string ruleId, string LineId);

        /// <summary>
        /// 获取作业检查规则明细信息
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        List<operation_check_rule_detail> GetDetails(string ruleId);

        /// <summary>
        /// 保存作业检查规则
        /// </summary>
        /// <param name="ruleDto"></param>
        /// <returns></returns>
        bool Save(OperationCheckRuleEditDTO ruleDto);

        /// <summary>
        /// 批量删除作业检查规则
        /// </summary>
        /// <param name="ruleIds"></param>
        /// <returns></returns>
        bool DeleteRules(List<string> ruleIds);

        /// <summary>
        /// 保存作业检查规则明细
        /// </summary>
        /// <param name="ruleDetail"></param>
        /// <returns></returns>
        bool SaveDetail(OperationCheckRuleDetailEditDTO ruleDetail);

        /// <summary>
        /// 删除作业检查规则明细
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="LineIds"></param>
        /// <returns></returns>
        bool DeleteDetail(string ruleId, string LineIds);

        /// <summary>
        /// 删除作业检查规则明细
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        bool DeleteDetails(string ruleId);

        /// <summary>
        /// 查询作业检查订单过滤
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OperationRuleOrderFilterQueryDTO> GetOperationRuleDetailFilterQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 查询作业检查角色
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OperationCheckRuleRoleQueryDTO> GetOperationCheckRuleRole(SearchParameters seachParameters);
        /// <summary>
        /// 保存作业检查角色
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="lineId"></param>
        /// <param name="roleIds"></param>
        /// <returns></returns>
        bool SaveOperationCheckRuleRole(string ruleId, decimal lineId, string roleIds);
        /// <summary>
        /// 删除作业检查角色
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="lineId"></param>
        /// <param name="roleIds"></param>
        /// <returns></returns>
        bool DelOperationCheckRuleRole(string ruleId, decimal lineId, string roleIds);

        /// <summary>
        /// 查询作业检查用户
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OperationCheckRuleUserQueryDTO> GetOperationCheckRuleUser(SearchParameters seachParameters);
        /// <summary>
        /// 保存作业检查用户
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="lineId"></param>
        /// <param name="userIds"></param>
        /// <returns></returns>
        bool SaveOperationCheckRuleUser(string ruleId, decimal lineId, string userIds);
        /// <summary>
        /// 删除作业检查用户
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="lineId"></param>
        /// <param name="userIds"></param>
        /// <returns></returns>
        bool DelOperationCheckRuleUser(string ruleId, decimal lineId, string userIds);
    }
}
