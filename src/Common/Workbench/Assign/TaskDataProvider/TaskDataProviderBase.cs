/*
 * Shared state for task data providers: the workbench service and rule line set after
 * construction, and a per-equipment cache of processing tasks. Subclasses choose candidate tasks
 * in GetTaskDatas; processing tasks come from GetEquipmentProcessingTaskDatas for every provider.
 */
using SCM.WMS7.DTO.Options;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider
{
    public abstract class TaskDataProviderBase : ITaskDataProvider
    {
        protected IWorkbenchService service;
        protected workstation_assignment_rule_detail ruleDetail;
        protected Dictionary<equipment_management, List<IWorkbenchTaskData>> cacheData;
        public abstract List<IWorkbenchTaskData> GetTaskDatas(List<equipment_management> equs);

        public TaskDataProviderBase()
        {
            cacheData = new Dictionary<equipment_management, List<IWorkbenchTaskData>>();
        }
        public void SetRuleDetail(workstation_assignment_rule_detail ruleDetail)
        {
            this.ruleDetail = ruleDetail;
        }

        public void SetWorkbenchService(IWorkbenchService service)
        {
            this.service = service;

        }



        public List<IWorkbenchTaskData> GetEquipmentProcessingTaskDatas(equipment_management equ)
        {
            // The first request per equipment reconfigures the shared service for it and stores
            // its tasks; later requests reuse that list for the provider's lifetime.
            if (!cacheData.ContainsKey(equ))
            {
                var dataOptions = service.InitOptions(equ);
                service.Init(equ);
                service.SetOptions(dataOptions);
                cacheData.Add(equ, service.GetTasks());
            }
            return cacheData[equ];
        }

    }
}
