/*
 * Builds a ConditionItem that filters device tasks by a list of location ids, and exposes LocField
 * as a reflected PropertyInfo.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.TaskLoc
{
    public interface ITaskLoc
    {
        /// <summary>
        /// 生成指定货区的设备任务条件
        /// </summary>      
        ConditionItem GenerateDeviceTaskLocFilter(List<string> locIds);

        PropertyInfo LocField { get; }
    }
}
