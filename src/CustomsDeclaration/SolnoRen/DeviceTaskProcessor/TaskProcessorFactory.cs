using Quantum.Framework;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskProcessor
{
    /// <summary>
    /// Holds the work context and the task control service passed in at construction.
    /// </summary>
    public class TaskProcessorFactory
    {
        private IWmsWorkContext _unity;

        private ITaskControlService _taskService;

        public TaskProcessorFactory(IWmsWorkContext unity, ITaskControlService taskService)
        {
            _unity = unity;
            _taskService = taskService;
        }
    }
}
