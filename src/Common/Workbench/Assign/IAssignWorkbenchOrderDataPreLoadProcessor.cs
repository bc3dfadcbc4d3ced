/*
 * Preloads order data for workstation assignment. Init receives the rule, one rule detail, the
 * workbench service and the task data list. PreLoad takes no arguments, so it works only from what
 * Init received.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Assign
{
    public interface IAssignWorkbenchOrderDataPreLoadProcessor
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="rule"></param>
        void Init(workstation_assignment_rule rule, workstation_assignment_rule_detail detail, IWorkbenchService workbenchService, List<IWorkbenchTaskData> taskDatas);
        /// <summary>
        /// 执行
        /// </summary>
        void PreLoad();
    }
}
