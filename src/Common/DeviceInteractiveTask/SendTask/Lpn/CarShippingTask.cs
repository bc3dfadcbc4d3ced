/*
 * Names another LPN send task; all its behaviour is inherited from BaseTask.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.Lpn
{
    public class CarShippingTask : BaseTask
    {
        public CarShippingTask(IWmsWorkContext unity) : base(unity)
        {
        }
    }
}
