/*
 * An LPN pick task type that behaves exactly like BaseTask.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.Lpn
{
    public class PickTask : BaseTask
    {
        public PickTask(IWmsWorkContext unity) : base(unity)
        {
        }
    }
}
