/*
 * Searches device_interactive_task rows either by SearchParameters or by a LINQ expression, and
 * searches detail rows by QueryModel. For a single task, DisabledTask returns a bool and
 * ReleaseToNewTask returns nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository
{
    public interface IDeviceInteractiveTaskRepository
    {
        List<device_interactive_task> Search(SearchParameters search);
        List<device_interactive_task> Search(Expression<Func<device_interactive_task, bool>> conditions);
        bool DisabledTask(device_interactive_task task);
        void ReleaseToNewTask(device_interactive_task task);
        List<device_interactive_task_detail> SearchDetails(QueryModel filter);
    }
}
