/*
 * Loads candidate tasks through the workbench service's search when the rule line names neither an
 * API nor a procedure. It builds one query from the line's order constraint and from the status
 * field of each equipment, then caps the page size.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Options;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using SCM.WMS7.Service.Common.Cache.Rule;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider
{
    public class ConfigureTaskDataProvider : TaskDataProviderBase
    {
        private IWmsWorkContext workContext;
        private IWorkstationAssignmentRuleRelatedData ruleRelatedData;

        public ConfigureTaskDataProvider(IWmsWorkContext workContext,IWorkstationAssignmentRuleRelatedData ruleRelatedData)
        {
            this.workContext = workContext;
            this.ruleRelatedData = ruleRelatedData;
        }


        /// <summary>
        /// The service's tasks within the line's order constraint that no workbench queue holds yet
        /// (each equipment's status field empty), at most MAXIMUM_ORDER_QUANTITY of them (0 = 1000).
        /// </summary>
        public override List<IWorkbenchTaskData> GetTaskDatas(List<equipment_management> equs)
        {
            var query = new QueryModel();
            // Without a constraint id, the query carries only the status conditions.
            if (!string.IsNullOrEmpty(ruleDetail.ORDER_CONSTRAINT_ID))
            {
                query.Items.AddRange(workContext.Resolve<global::SCM.WMS7.Service.IService.IConstraintService>()
                    .GetDetailsById(ruleDetail.ORDER_CONSTRAINT_ID)
                    .ToRuleSetValue(false)
                    .ToSearchQuery().Items);
            }
            // Equipment sharing a status field adds its conditions once; equipment whose options
            // give no status field adds none.
            foreach (var statusField in equs.Select(GetDataStatus).Where(n => !string.IsNullOrEmpty(n)).Distinct())
            {
                // Each field gets two conditions under its own OrGroup names, one without a value
                // and one with an empty string.
                query.Items.Add(new ConditionItem() { Field = statusField, OrGroup = statusField + ",1" });
                query.Items.Add(new ConditionItem() { Field = statusField, Value = string.Empty, OrGroup = statusField + ",2" });
            }
            // Any non-positive maximum, not just zero, falls back to 1000.
            var pageSize = ruleDetail.MAXIMUM_ORDER_QUANTITY > 0 ? (int)ruleDetail.MAXIMUM_ORDER_QUANTITY : 1000;
            return service.SearchTasks(query, new PageInfo() { PageSize = pageSize });
        }

        private string GetDataStatus(equipment_management equ)
        {
            // Reads the status field from the options the service builds for this equipment.
            var dataOptions = service.InitOptions(equ);
            return dataOptions.StatusField;
        }
    }
}
