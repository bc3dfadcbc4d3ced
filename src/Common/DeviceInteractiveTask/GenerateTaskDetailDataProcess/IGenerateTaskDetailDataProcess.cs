/*
 * GetProcessData returns a map whose keys are device_interactive_task_detail objects and whose
 * values are decimals.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.GenerateTaskDetailDataProcess
{
    public interface IGenerateTaskDetailDataProcess
    {
        Dictionary<device_interactive_task_detail, decimal> GetProcessData();
    }
}
