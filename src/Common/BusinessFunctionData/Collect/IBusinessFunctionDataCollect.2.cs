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
        /// 全部阶段名称
        /// </summary>
        IList<string> StepNames { get; }

        /// <summary>
        /// 功能名称
        /// </summary>
        FunctionName Name { get; }

        /// <summary>
        /// 针对某阶段的数据
        /// </summary>
        /// <param name="stepName"></param>
        void Add(string stepName, IBusinessFunctionStepDataCollect step);
        
        /// <summary>
        /// 取阶段的数据
        /// </summary>
        /// <param name="stepName"></param>
        IBusinessFunctionStepDataCollect Get(string stepName);

        /// <summary>
        /// 最后阶段名称
        /// </summary>
        /// <returns></returns>
        string GetLastStepName();
    }
}
