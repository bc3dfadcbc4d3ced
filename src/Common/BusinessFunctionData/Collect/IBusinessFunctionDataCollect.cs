using System.Collections.Generic;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect
{
    /// <summary>
    /// 功能数据收集
    /// </summary>
    public interface IBusinessFunctionDataCollect
    {
        /// <summary>
        /// Names of the steps added so far; GetLastStepName reads from this set.
        /// </summary>
        IList<string> StepNames { get; }

        /// <summary>
        /// 功能名称消息通知名称
        /// </summary>
        FunctionName Name { get; }

        /// <summary>
        /// 添加功能步骤
        /// </summary>
        /// <param name="stepName">步骤名称</param>
        /// <param name="step">步骤结果</param>
        void Add(string stepName, IBusinessFunctionStepDataCollect step);

        /// <summary>
        /// 获取步骤结果
        /// </summary>
        /// <param name="stepName">步骤名称</param>
        /// <returns></returns>
        IBusinessFunctionStepDataCollect Get(string stepName);

        /// <summary>
        /// 获取最后一个步骤名称
        /// </summary>
        /// <returns></returns>
        string GetLastStepName();
    }
}
