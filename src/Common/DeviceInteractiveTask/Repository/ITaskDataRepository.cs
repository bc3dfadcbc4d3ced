/*
 * Receives ITaskData lists through RegisterTasks and an untyped master through RegisterMaster. It
 * looks tasks up by location, with ConditionItem filters, or maps them by task and order ids.
 * Filter takes an ITaskData array and detail rows and returns an array. SetGenerateDeviceTaskSign
 * and EnableIsFilterCompleteStatus take no arguments and return nothing.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.TaskData;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository
{
    public interface ITaskDataRepository
    {
        void RegisterTasks(List<ITaskData> taskDatas);
        List<string> GetTaskLocs();
        ITaskData[] GetTasksByLoc(List<string> locIds, List<ConditionItem> filter);
        Dictionary<string, object> GetTaskOrderMap(List<string> orderIds);
        Dictionary<string, ITaskData[]> GetTaskDataMap(List<string> taskIds, List<string> orderIds);
        void RegisterMaster(object master);
        void SetTaskDataQuery(DTO.Api.DeviceTaskDetailDTO ExecDetail);
        void SetGenerateDeviceTaskSign();
        void EnableIsFilterCompleteStatus();
        ITaskData[] Filter(ITaskData[] data, List<device_interactive_task_detail> taskDetails);
    }
}
