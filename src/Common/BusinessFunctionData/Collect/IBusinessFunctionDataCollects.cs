using System;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect
{
    /// <summary>
    /// 功能数据收集集合
    /// </summary>
    public interface IBusinessFunctionDataCollects
    {
        /// <summary>
        /// 是否包含指定的集合
        /// </summary>
        /// <param name="functionName">功能名称</param>
        /// <returns></returns>
        bool Contains(FunctionName functionName);

        /// <summary>
        /// 获取指定的功能数据
        /// </summary>
        /// <param name="functionName">功能名称</param>
        /// <returns></returns>
        IBusinessFunctionDataCollect Get(FunctionName functionName);

        /// <summary>
        /// 添加功能收集集合
        /// </summary>
        /// <param name="functionName">功能名称</param>
        /// <param name="collect"></param>
        void Add(FunctionName functionName, IBusinessFunctionDataCollect collect);

        /// <summary>
        /// 移除指定功能收集结合
        /// </summary>
        /// <param name="functionName"></param>
        void Remove(FunctionName functionName);

        /// <summary>
        /// 重新功能处理
        /// </summary>
        /// <param name="functionName"></param>
        void Restart(FunctionName functionName);

        /// <summary>
        /// 获取步骤的最开始执行时间
        /// </summary>
        /// <param name="functionName"></param>
        /// <param name="stepName"></param>
        /// <returns></returns>
        DateTime? GetStartDate(FunctionName functionName, string stepName);
    }
}
