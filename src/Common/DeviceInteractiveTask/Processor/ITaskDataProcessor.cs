/*
 * SetProcessData takes the same detail-to-decimal map that GetProcessData returns. Execute and
 * Cancel act on ITaskData arrays, and AfterExecute's isRunAsync flag defaults to false.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor
{
    public interface ITaskDataProcessor 
    {
        void SetProcessData(Dictionary<device_interactive_task_detail, decimal> processData);
        void SetOptions(TaskDataExecuteOptions options);
        void Execute(ITaskData[] taskDatas);
        void Cancel(ITaskData[] taskDatas);
        void AfterExecute(bool isRunAsync = false);

    }

    /// <summary>
    /// The members have no explicit values, so Cancel is 0 and ReOpen is 1.
    /// </summary>
    public enum TaskDataPartExecuteMode
    {
        Cancel,//取消任务
        ReOpen//重发设备
    }
}
