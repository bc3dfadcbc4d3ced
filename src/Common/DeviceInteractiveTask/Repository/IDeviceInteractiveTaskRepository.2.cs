using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository
{
    /// <summary>
    /// 设备任务的Repository
    /// </summary>
    public interface IDeviceInteractiveTaskRepository
    {
        /// <summary>
        /// 搜索
        /// </summary>
        List<device_interactive_task> Search(SearchParameters search);

        /// <summary>
        /// 搜索
        /// </summary>
        List<device_interactive_task> Search(Expression<Func<device_interactive_task, bool>> conditions);

        /// <summary>
        /// 将设备任务设置为不可用
        /// </summary>
        bool DisabledTask(device_interactive_task task);

        /// <summary>
        /// 将设备任务释放为新任务
        /// </summary>
        void ReleaseToNewTask(device_interactive_task task);

        /// <summary>
        /// 搜索明细
        /// </summary>
        List<device_interactive_task_detail> SearchDetails(QueryModel filter);
    }
}
