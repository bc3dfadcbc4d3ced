using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 预警规则相关数据
    /// </summary>
    public interface ICacheEarlyWarningRuleRelatedData
    {
        /// <summary>
        /// 规则Id
        /// </summary>
        string RuleId { get; }

        /// <summary>
        /// 缓存预警规则数据
        /// </summary>
        /// <param name="ruleId"></param>
        void Register(string ruleId);

        /// <summary>
        /// 获取预警规则数据
        /// </summary>
        /// <returns></returns>
        early_warning_rule Get();

        /// <summary>
        /// 获取规则明细
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        early_warning_rule_detail GetDetail(string guid);

        /// <summary>
        /// 获取规则通知
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        early_warning_rule_notice GetNotice(string guid);

        /// <summary>
        /// 获取规则明细列表
        /// </summary>
        /// <returns></returns>
        List<early_warning_rule_detail> GetDetails();
        
        /// <summary>
        /// 获取预警通知列表
        /// </summary>
        /// <returns></returns>
        List<early_warning_rule_notice> GetNotices();
    }
}
