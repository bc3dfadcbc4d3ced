/*
 * Releases the destination location of the current device task and records the LPN of that task's
 * detail. Exceute registers the task's ID with the related-data service, takes its first detail,
 * passes that detail's TO_LOC to ReleaseLoc and stores the detail's LPN_ID. With no current task
 * or no detail it returns without doing anything.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.ExecuteDeviceTask
{
    public class UnholdLocProcess : ICommandProcessor
    {
        private ITaskControlService taskControlService;
        private ITaskRelatedData relatedData;
        private ILocationService locationService;
        /// <summary>
        /// Null until Exceute reaches a task detail.
        /// </summary>
        public string LpnId { get; private set; }

        public UnholdLocProcess(ITaskControlService taskControlService, ITaskRelatedData relatedData,
            ILocationService locationService)
        {
            this.taskControlService = taskControlService;
            this.relatedData = relatedData;
            this.locationService = locationService;
        }

        public void Exceute()
        {
            if (taskControlService.Task == null)
                return;
            relatedData.Register(taskControlService.Task.DEVICE_INTERACTIVE_TASK_ID);
            var taskDetail = relatedData.GetDetails().FirstOrDefault();
            if (taskDetail == null)
                return;
            locationService.ReleaseLoc(new List<string>()
            {
                taskDetail.TO_LOC
            });
            LpnId = taskDetail.LPN_ID;
        }
    }
}
