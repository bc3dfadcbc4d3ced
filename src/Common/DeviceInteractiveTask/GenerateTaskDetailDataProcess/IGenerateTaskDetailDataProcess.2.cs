using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.GenerateTaskDetailDataProcess
{
    /// <summary>
    ///  生成设备任务明细前数据处理
    /// </summary>
    public interface IGenerateTaskDetailDataProcess
    {
        /// <summary>
        /// 获取明细匹配的缓存数据Map<设备任务明细，匹配缓存的IDataCreateTaskDataMatchQuerys的Value>
        /// </summary>
        /// <returns></returns>
        Dictionary<device_interactive_task_detail, decimal> GetProcessData();
    }
}
