/*
 * Declares rule-driven task filtering. A factory creates an ITaskFilter from one assignment rule
 * detail, and Filter takes a task list and returns a task list.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskFilter
{
    public interface ITaskFilter
    {
        /// <summary>
        /// 过滤任务
        /// </summary>
        /// <param name="taskDatas"></param>
        /// <returns></returns>
        List<IWorkbenchTaskData> Filter(List<IWorkbenchTaskData> taskDatas);
    }

    public interface ITaskFilterFactory
    {
        ITaskFilter CreateFilter(workstation_assignment_rule_detail ruleDetail);
    }
}
