using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 出库操作复核规则
    /// </summary>
    public interface IOperationCheckRuleService
    {
        /// <summary>
        /// 查询出库操作复核规则
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>

        List<OperationCheckRuleQueryDTO> Search(SearchParameters searchParameters);
        /// <summary>
        /// 查询出库操作复核规则明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<OperationCheckRuleDetailQueryDTO> SearchDetail(SearchParameters searchParameters);
        /// <summary>
        /// 查询出库操作复核规则
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        OperationCheckRuleEditDTO Get(string ruleId);
        /// <summary>
        /// 查询出库操作复核规则明
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="LineId"></param>
        /// <returns></returns>
        OperationCheckRuleDetailEditDTO GetDetail(string ruleId, string LineId);

        /// <summary>
        /// 查询出库操作复核规则
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        List<operation_check_rule_detail> GetDetails(string ruleId);

        /// <summary>
        /// 保存出库操作复核规则
        /// </summary>
        /// <param name="ruleDto"></param>
        /// <returns></returns>
        bool Save(OperationCheckRuleEditDTO ruleDto);

        /// <summary>
        /// 批量删除出库操作复核规则明
        /// </summary>
        /// <param name="ruleIds"></param>
        /// <returns></returns>
        bool DeleteRules(List<string> ruleIds);

        /// <summary>
        /// 保存出库操作复核规则
        /// </summary>
        /// <param name="ruleDetail"></param>
        /// <returns></returns>
        bool SaveDetail(OperationCheckRuleDetailEditDTO ruleDetail);

        /// <summary>
        /// 批量删除出库操作复核规则明
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="LineIds"></param>
        /// <returns></returns>

        bool DeleteDetail(string ruleId, string LineIds);

        /// <summary>
        /// 批量删除出库操作复核规则详情
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        bool DeleteDetails(string ruleId);

        /// <summary>
        /// 查询出库操作规则
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OperationRuleOrderFilterQueryDTO> GetOperationRuleDetailFilterQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 查询操作复核规则角色
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OperationCheckRuleRoleQueryDTO> GetOperationCheckRuleRole(SearchParameters seachParameters);

        /// <summary>
        /// 新增操作复核规则角色
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="lineId"></param>
        /// <param name="roleIds"></param>
        /// <returns></returns>
        bool SaveOperationCheckRuleRole(string ruleId, decimal lineId, string roleIds);

        /// <summary>
        /// 删除操作复核规则角色
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="lineId"></param>
        /// <param name="roleIds"></param>
        /// <returns></returns>
        bool DelOperationCheckRuleRole(string ruleId, decimal lineId, string roleIds);

        /// <summary>
        /// 查询操作复核规则用户
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OperationCheckRuleUserQueryDTO> GetOperationCheckRuleUser(SearchParameters seachParameters);

        /// <summary>
        /// 新增操作复核规则用户
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="lineId"></param>
        /// <param name="userIds"></param>
        /// <returns></returns>
        bool SaveOperationCheckRuleUser(string ruleId, decimal lineId, string userIds);

        /// <summary>
        /// 删除操作复核规则用户
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="lineId"></param>
        /// <param name="userIds"></param>
        /// <returns></returns>
        bool DelOperationCheckRuleUser(string ruleId, decimal lineId, string userIds);
    }
}
