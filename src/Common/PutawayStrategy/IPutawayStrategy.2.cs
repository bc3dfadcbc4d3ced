using System.Collections.Generic;
using SCM.WMS7.Model.Models;


namespace SCM.WMS7.Service.Common.PutawayStrategy
{
    /// <summary>
    /// 上架策略
    /// </summary>
    public interface IPutawayStrategy
    {
        /// <summary>
        /// 初始化方法
        /// </summary>
        void Init(putaway_strategy strategy, putaway_detail data);

        /// <summary>
        /// 判断当前设置有效
        /// </summary>
        bool IsVaild();
        /// <summary>
        /// Checks whether a single location meets this strategy.
        /// </summary>
        bool IsVaildLoc(string locId);
        /// <summary>
        /// 获得策略数据条件
        /// </summary>
        string GetRuleCondition();

        /// <summary>
        /// Gives the putaway tasks already in progress so the strategy can take them into account.
        /// </summary>
        void SetProcessingTask(List<putaway_task_detail> tasks);

        /// <summary>
        /// 获得数据来源
        /// </summary>
        List<PutawayStrategyProvider> Providers { get; }

        /// <summary>
        /// Sets options for the strategy.
        /// </summary>
        void SetOptions(PtStrategyOptions options);
    }
}
