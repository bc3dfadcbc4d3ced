/*
 * Preload step for workbench assignment: Init takes a rule, rule detail, workbench service and
 * task data list, and PreLoad does the loading.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Assign
{
    public interface IAssignWorkbenchOrderDataPreLoadProcessor
    {
        void Init(workstation_assignment_rule rule, workstation_assignment_rule_detail detail, IWorkbenchService workbenchService, List<IWorkbenchTaskData> taskDatas);

        void PreLoad();
    }
}
