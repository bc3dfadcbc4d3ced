/*
 * Declares grouping of workbench tasks by dimension. A factory builds an ITaskDimension from a
 * rule detail and the service. Group then splits a task list into DimensionGroupTask entries.
 */
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDimension
{
    public interface ITaskDimension
    {
        /// <summary>
        /// The service can also be supplied through this setter, separately from the factory.
        /// </summary>
        void SetWorkbenchService(IWorkbenchService service);

        List<DimensionGroupTask> Group(List<IWorkbenchTaskData> taskDatas);
    }

    public interface ITaskDimensionFactory
    {
        ITaskDimension Create(workstation_assignment_rule_detail ruleDetail,IWorkbenchService service);
    }
}
