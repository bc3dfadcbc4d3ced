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
        /// Status field comes from the options built for this piece of equipment.
        /// </summary>
        private string GetDataStatus(equipment_management equ)
        {
            var dataOptions = service.InitOptions(equ);
            return dataOptions.StatusField;
        }
    }
}
