/*
 * Caches one tally rule and its detail rows. Register takes the rule id, and Get and GetDetails
 * then return the header and the details for the rule that was registered.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheTallyRuleRelatedData
    {
        /// <summary>
        /// 注册规则
        /// </summary>
        void Register(string ruleId);

        /// <summary>
        /// 获取规则
        /// </summary>
        tally_rule Get();

        /// <summary>
        /// 获取规则详情
        /// </summary>
        List<tally_rule_detail> GetDetails();
    }
}
