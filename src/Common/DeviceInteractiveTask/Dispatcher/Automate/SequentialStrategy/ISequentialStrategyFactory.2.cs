using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.Automate.SequentialStrategy
{
    /// <summary>
    /// 顺序作业策略工厂
    /// </summary>
    public interface ISequentialStrategyFactory
    {
        /// <summary>
        /// 获取匹配的规则
        /// </summary>
        List<ISequentialStrategy> MatchStrategies(decimal passage);
    }
}
