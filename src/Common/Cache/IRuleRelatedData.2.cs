using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// Rule cache without detail rows; GetOrder takes no ID and answers for the rule bound by
    /// Register.
    /// </summary>
    public interface IRuleRelatedData<T>
        where T : class
    {
        string RuleId { get; }

        /// <summary>
        /// 注册规则, 缓存中数据(从数据缓存获取的)
        /// </summary>
        void Register(string ruleId);

        /// <summary>
        /// 只查询Active数据
        /// </summary>
        void SetActiveOnly();

        /// <summary>
        /// 获取规则
        /// </summary>
        T GetOrder();
    }

    /// <summary>
    /// Variant that also carries detail rows. The optional detailFitler given to Register applies
    /// to those rows, and GetDetails takes no rule ID.
    /// </summary>
    public interface IRuleRelatedData<T, TDetail>
        where T : class
        where TDetail : class
    {
        string RuleId { get; }

        /// <summary>
        /// 注册规则,缓存中数据(从数据缓存获取的)
        /// </summary>
        void Register(string ruleId, Expression<System.Func<TDetail, bool>> detailFitler = null);

        /// <summary>
        /// 只查询Active数据
        /// </summary>
        void SetActiveOnly();

        /// <summary>
        /// 获取规则
        /// </summary>   
        T GetOrder();

        /// <summary>
        /// 获取规则详情
        /// </summary>   
        List<TDetail> GetDetails();
    }
}
