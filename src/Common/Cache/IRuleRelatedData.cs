/*
 * Two generic rule caches. The one-parameter form covers a rule with no detail rows, and the
 * two-parameter form adds GetDetails and an optional detail filter passed to Register. Both limit
 * their type arguments to reference types and offer SetActiveOnly.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// ITaskContainerRuleRelatedData builds on this single-type form.
    /// </summary>
    public interface IRuleRelatedData<T>
        where T:class
    {

        string RuleId { get; }

        /// <summary>
        /// 缓存指定的规则
        /// </summary>
        void Register(string ruleId);

        /// <summary>
        /// 设置为启用的状态
        /// </summary>
        void SetActiveOnly();

        /// <summary>
        /// 获取订单
        /// </summary>
        /// <returns></returns>
        T GetOrder();
    }

    /// <summary>
    /// IDeviceTaskRuleRelatedData, ILocConvergeRuleData and ITaskDispatchRuleRelatedData build on
    /// this form.
    /// </summary>
    public interface IRuleRelatedData<T,TDetail>
        where T:class
        where TDetail:class
    {
        string RuleId { get; }

        /// <summary>
        /// detailFitler defaults to null when it is omitted.
        /// </summary>
        void Register(string ruleId, Expression<Func<TDetail, bool>> detailFitler = null);

        /// <summary>
        /// 设置为启用的状态
        /// </summary>
        void SetActiveOnly();

        T GetOrder();

        List<TDetail> GetDetails();
    }
}
