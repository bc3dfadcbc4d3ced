using System;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect
{
    /// <summary>
    /// 收集集合
    /// </summary>
    public interface IBusinessFunctionDataCollects
    {
        /// <summary>
        /// 是否已存在指定功能的信息
        /// </summary>
        /// <param name="functionName"></param>
        /// <returns></returns>
        bool Contains(FunctionName functionName);

        /// <summary>
        /// 指定功能的信息
        /// </summary>
        /// <param name="functionName"></param>
        /// <returns></returns>
        IBusinessFunctionDataCollect Get(FunctionName functionName);

        /// <summary>
        /// 添加指定功能的信息
        /// </summary>
        /// <param name="functionName"></param>
        /// <param name="collect"></param>
        void Add(FunctionName functionName, IBusinessFunctionDataCollect collect);

        /// <summary>
        /// 移除指定功能
        /// </summary>
        /// <param name="functionName"></param>
        void Remove(FunctionName functionName);

        /// <summary>
        /// 重新启动功能
        /// </summary>
        /// <param name="functionName"></param>
        void Restart(FunctionName functionName);

        /// <summary>
        /// 指定功能的开始时间
        /// </summary>
        /// <param name="functionName"></param>
        /// <param name="stepName"></param>
        /// <returns></returns>
        DateTime? GetStartDate(FunctionName functionName, string stepName);
    }
}
