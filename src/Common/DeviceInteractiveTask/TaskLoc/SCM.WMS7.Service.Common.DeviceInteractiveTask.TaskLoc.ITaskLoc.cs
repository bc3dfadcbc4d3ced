/*
 * GenerateDeviceTaskLocFilter builds a ConditionItem from location ids, and LocField exposes a
 * reflection PropertyInfo.
 */
using System.Collections.Generic;
using System.Reflection;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.TaskLoc
{
    public interface ITaskLoc
    {
        ConditionItem GenerateDeviceTaskLocFilter(List<string> locIds);

        PropertyInfo LocField { get; }
    }
}
