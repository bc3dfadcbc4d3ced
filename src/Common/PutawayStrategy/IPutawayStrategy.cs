using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.PutawayStrategy
{
    /// <summary>
    /// A location rule used during putaway.
    /// </summary>
    public interface IPutawayStrategy
    {
        /// <summary>
        /// Called before the other members with the rule and the putaway line.
        /// </summary>
        void Init(putaway_strategy strategy, putaway_detail data);
        /// <summary>
        /// 系统正在处理的任务
        /// 需校验的不能分配的货位
        /// 遵照测试结果，大混会发生占用货位问题，故加此方法
        /// </summary>
        /// <param name="tasks"></param>
        void SetProcessingTask(List<putaway_task_detail> tasks);
        /// <summary>
        /// 获取SQL语句类型的规则
        /// </summary>
        /// <returns></returns>
        string GetRuleCondition();
        /// <summary>
        /// 判断是否可用
        /// </summary>
        /// <returns></returns>
        bool IsVaild();
        /// <summary>
        /// 判断当前库位是否满足上架条件（有些策略，需要读取正在执行中的任务，来判断该库位是否可以上架）
        /// </summary>
        /// <param name="locId"></param>
        /// <returns></returns>
        bool IsVaildLoc(string locId);
        /// <summary>
        /// Supplies candidate location ids and the rule detail.
        /// </summary>
        void SetOptions(PtStrategyOptions options);
        /// <summary>
        /// Locations this strategy proposes.
        /// </summary>
        List<PutawayStrategyProvider> Providers { get;}
    }
}
