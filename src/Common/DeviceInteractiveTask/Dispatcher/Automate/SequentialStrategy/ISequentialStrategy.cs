/*
 * Init takes a passageId and a ruleLineId. GetHighestPriorityTask picks one
 * device_interactive_task from a list.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.Automate.SequentialStrategy
{
    public interface ISequentialStrategy
    {
        void Init(decimal passageId, decimal ruleLineId);
        device_interactive_task GetHighestPriorityTask(List<device_interactive_task> tasks);
    }
}
