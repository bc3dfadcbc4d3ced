using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 功能状态代理服务
    /// </summary>
    interface IFunctionStatusProxyService
    {
        /// <summary>
        /// 运行任务
        /// </summary>
        /// <param name="functionID">功能ID</param>
        /// <param name="dataID">数据ID</param>
        /// <param name="action">操作</param>
        void Run(string functionID, string dataID, Action action);

        /// <summary>
        /// 运行任务
        /// </summary>
        /// <param name="functionID">功能ID</param>
        /// <param name="dataIDList">数据ID集合</param>
        /// <param name="action">操作</param>
        void Run(string functionID, List<string> dataIDList, Action action);

        /// <summary>
        /// 运行任务
        /// </summary>
        /// <param name="functionID">功能ID</param>
        /// <param name="action">操作</param>
        /// <param name="dataIDs">数据ID</param>
        void Run(string functionID, Action action, string dataIDs = null);

        /// <summary>
        /// 运行任务
        /// </summary>
        /// <param name="functionStatus">功能状态</param>
        /// <param name="dataID">数据ID</param>
        /// <param name="action">操作</param>
        void Run(FunctionStatusId functionStatus, string dataID, Action action);

        /// <summary>
        /// 运行任务
        /// </summary>
        /// <param name="functionStatus">功能状态</param>
        /// <param name="dataIDList">数据ID集合</param>
        /// <param name="action">操作</param>
        void Run(FunctionStatusId functionStatus, List<string> dataIDList, Action action);

        /// <summary>
        /// 运行任务
        /// </summary>
        /// <param name="functionStatus">功能状态</param>
        /// <param name="action">操作</param>
        /// <param name="dataIDs">数据ID</param>
        void Run(FunctionStatusId functionStatus, Action action, string dataIDs = null);

        /// <summary>
        /// 当前状态
        /// </summary>
        FunctionStatus FunctionCurrentStatus { get; }

        /// <summary>
        /// 获取功能状态
        /// </summary>
        /// <param name="functionID">功能ID</param>
        /// <returns></returns>
        FunctionStatus GetFunctionStatus(string functionID);

        /// <summary>
        /// 获取功能状态
        /// </summary>
        /// <param name="functionStatus">功能状态Id</param>
        /// <returns></returns>
        FunctionStatus GetFunctionStatus(FunctionStatusId functionStatus);

        /// <summary>
        /// Returns the raw function_status entity, while GetFunctionStatus returns the
        /// FunctionStatus value.
        /// </summary>
        function_status Get(string functionID);

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="functionStatus"></param>
        void Edit(FunctionStatusEditDTO functionStatus);

        /// <summary>
        /// 锁定时提示
        /// </summary>
        bool IsTipWhenLock { get; set; }
    }
}
